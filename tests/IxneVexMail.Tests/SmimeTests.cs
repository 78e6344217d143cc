using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    // S/MIME through the code's managed path (SmimeClient over EnvelopedCms/SignedCms),
    // reached the way a caller reaches it: Mail.Load, then SmimeClient on that Mail. The certificates
    // are made here; the signer ann is trusted through the current user's root store for the time of
    // each test. Every Mail is made with a code that is no licence key, so the parse runs behind
    // the licence check and the subject carries the unlicensed mark; the tests allow for it.
    public class SmimeTests : IDisposable
    {
        private const string NoKey = "no-licence";

        private readonly X509Certificate2 ann = MakeCertificate("ann");

        public SmimeTests()
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(ann.RawData));
            }
        }

        public void Dispose()
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(X509CertificateLoader.LoadCertificate(ann.RawData));
            }
        }

        private static X509Certificate2 MakeCertificate(string name)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            }
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        private static string Base64(byte[] data)
        {
            return Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks);
        }

        private static Mail Load(string text)
        {
            Mail mail = new Mail(NoKey);
            mail.Load(Bytes(text));
            return mail;
        }

        private static Mail EnvelopedMail(X509Certificate2 recipient)
        {
            EnvelopedCms envelope = new EnvelopedCms(new ContentInfo(Bytes("Content-Type: text/plain\n\nThe sealed text\n")));
            envelope.Encrypt(new CmsRecipient(recipient));
            return Load(
                "From: ann@example.org\n" +
                "To: bob@example.org\n" +
                "Subject: Sealed\n" +
                "MIME-Version: 1.0\n" +
                "Content-Type: application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\"\n" +
                "Content-Transfer-Encoding: base64\n" +
                "Content-Disposition: attachment; filename=\"smime.p7m\"\n" +
                "\n" + Base64(envelope.Encode()) + "\n");
        }

        // multipart/signed: the signed bytes are the first part, from after its boundary line up to
        // the line break before the next boundary.
        private static string DetachedSignedMail(X509Certificate2 signer, string signedText, string sentText)
        {
            string part = "Content-Type: text/plain\r\n\r\n";
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.ASCII.GetBytes(part + signedText)), true);
            cms.ComputeSignature(new CmsSigner(signer));
            return
                "From: ann@example.org\n" +
                "Subject: Signed\n" +
                "MIME-Version: 1.0\n" +
                "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=sha-256; boundary=\"sig\"\n" +
                "\n" +
                "--sig\n" + part + sentText + "\n" +
                "--sig\n" +
                "Content-Type: application/pkcs7-signature; name=\"smime.p7s\"\n" +
                "Content-Transfer-Encoding: base64\n" +
                "Content-Disposition: attachment; filename=\"smime.p7s\"\n" +
                "\n" + Base64(cms.Encode()) + "\n" +
                "--sig--\n";
        }

        [Fact]
        public void DecryptsAnEnvelopedMail()
        {
            X509Certificate2 bob = MakeCertificate("bob");
            Mail mail = EnvelopedMail(bob);
            Assert.True(mail.IsEncrypted);

            byte[] inner = new SmimeClient().Decrypt(mail, bob, mail.Attachments[0].Content);
            mail.Load(inner);

            // The outer headers are carried into the decrypted mail.
            Assert.StartsWith("Sealed", mail.Subject);
            Assert.Equal("ann@example.org", mail.From.Address);
            Assert.Contains("The sealed text", mail.TextBody);
            Assert.Equal(0, mail.Attachments.Count);
            Assert.Equal("2.16.840.1.101.3.4.1.42", mail.SmimeAlgorithm.EncryptionOid);
            Assert.Equal("1.2.840.113549.1.1.1", mail.SmimeAlgorithm.EncryptionKeyEncryptionOid);
        }

        [Fact]
        public void DecryptRecordsTheOaepHashAlgorithm()
        {
            X509Certificate2 bob = MakeCertificate("bob");
            EnvelopedCms envelope = new EnvelopedCms(new ContentInfo(Bytes("Content-Type: text/plain\n\nThe sealed text\n")));
            envelope.Encrypt(new CmsRecipient(bob, RSAEncryptionPadding.OaepSHA256));
            Mail mail = Load(
                "From: ann@example.org\n" +
                "To: bob@example.org\n" +
                "Subject: Sealed\n" +
                "MIME-Version: 1.0\n" +
                "Content-Type: application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\"\n" +
                "Content-Transfer-Encoding: base64\n" +
                "Content-Disposition: attachment; filename=\"smime.p7m\"\n" +
                "\n" + Base64(envelope.Encode()) + "\n");

            new SmimeClient().Decrypt(mail, bob, mail.Attachments[0].Content);

            Assert.Equal("sha256", mail.SmimeAlgorithm.EncryptionKeyOaepAlgorithm);
            Assert.Equal("2.16.840.1.101.3.4.2.1", mail.SmimeAlgorithm.EncryptionKeyOaepOid);
        }

        [Fact]
        public void DecryptWithAnotherCertificateFails()
        {
            Mail mail = EnvelopedMail(MakeCertificate("bob"));

            Assert.ThrowsAny<CryptographicException>(() =>
                new SmimeClient().Decrypt(mail, MakeCertificate("eve"), mail.Attachments[0].Content));
        }

        private static string OpaqueSignedMail(X509Certificate2 signer)
        {
            SignedCms cms = new SignedCms(new ContentInfo(Bytes("Content-Type: text/plain\n\nOpaque text\n")));
            cms.ComputeSignature(new CmsSigner(signer));
            return
                "From: ann@example.org\n" +
                "Subject: Opaque\n" +
                "MIME-Version: 1.0\n" +
                "Content-Type: application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\"\n" +
                "Content-Transfer-Encoding: base64\n" +
                "Content-Disposition: attachment; filename=\"smime.p7m\"\n" +
                "\n" + Base64(cms.Encode()) + "\n";
        }

        [Fact]
        public void VerifiesADetachedSignatureAndRejectsAChangedTextOrAnUntrustedSigner()
        {
            Mail mail = Load(DetachedSignedMail(ann, "Signed text", "Signed text"));
            Assert.True(mail.IsSigned);
            new SmimeClient().UpdateSignedAlgorithm(mail);
            Assert.Equal(ann.Thumbprint, mail.SmimeAlgorithm.SignerCertificate.Thumbprint);
            Assert.Equal("2.16.840.1.101.3.4.2.1", mail.SmimeAlgorithm.SignerHashOid);

            Mail changed = Load(DetachedSignedMail(ann, "Signed text", "Signed test"));
            Assert.ThrowsAny<CryptographicException>(() => new SmimeClient().UpdateSignedAlgorithm(changed));

            Mail untrusted = Load(DetachedSignedMail(MakeCertificate("eve"), "Signed text", "Signed text"));
            Assert.ThrowsAny<CryptographicException>(() => new SmimeClient().UpdateSignedAlgorithm(untrusted));
        }

        [Fact]
        public void VerifiesAnOpaqueSignatureAndLoadsTheSignedMail()
        {
            Mail mail = Load(OpaqueSignedMail(ann));

            new SmimeClient().UpdateSignedAlgorithm(mail);

            Assert.StartsWith("Opaque", mail.Subject);
            Assert.Contains("Opaque text", mail.TextBody);
            Assert.Equal(ann.Thumbprint, mail.SmimeAlgorithm.SignerCertificate.Thumbprint);

            // An untrusted signer is refused, and the mail is not replaced by the signed content.
            Mail untrusted = Load(OpaqueSignedMail(MakeCertificate("eve")));
            Assert.ThrowsAny<CryptographicException>(() => new SmimeClient().UpdateSignedAlgorithm(untrusted));
            Assert.Single(untrusted.Attachments);
        }
    }
}
