using Xunit;

namespace IxneVexMail.Tests
{
    /// <summary>
    /// Transport-layer rules the mail features rest on. IMAP4 folders: folder names go to and
    /// come from the server in modified UTF-7 (RFC 3501 5.1.3) through the code's own codec, since
    /// Encoding.GetEncoding("utf-7") throws on .NET.
    /// </summary>
    public class TransportTests
    {
        /// <summary>
        /// CRAM-MD5 and APOP logins: the code's own MD5 and HMAC-MD5. RFC 2195's example
        /// digest, and the MD5 of inputs around the 56- and 64-byte padding edges against .NET's.
        /// </summary>
        [Fact]
        public void CramMd5Digest_MatchesRfc2195AndMd5PaddingEdges()
        {
            byte[] challenge = System.Text.Encoding.ASCII.GetBytes("<1896.697170952@postoffice.reston.mci.net>");
            Assert.Equal("b913a602c7eda7a495b4e6e7334d3890",
                MD5.ComputeHMACMD5String(System.Text.Encoding.ASCII.GetBytes("tanstaaftanstaaf"), challenge));
            foreach (int length in new[] { 0, 55, 56, 63, 64, 65, 1000 })
            {
                byte[] data = new byte[length];
                for (int i = 0; i < length; i++)
                    data[i] = (byte)(i * 7 + 1);
                Assert.Equal(System.Security.Cryptography.MD5.HashData(data), MD5.ComputeHash(data));
            }
        }

        [Theory]
        [InlineData("~peter/mail/台北/日本語", "~peter/mail/&U,BTFw-/&ZeVnLIqe-")]
        [InlineData("Entwürfe", "Entw&APw-rfe")]
        [InlineData("Черновики", "&BCcENQRABD0EPgQyBDgEOgQ4-")]
        [InlineData("R&D ü&ö", "R&-D &APw-&-&APY-")]
        [InlineData("ü-x", "&APw--x")]
        [InlineData("x😀y", "x&2D3eAA-y")]
        public void FolderNameCodec_EncodesNonAsciiAndRoundTrips(string name, string wire)
        {
            Assert.Equal(wire, ImapUtf7.EncodeFolderName(name));
            Assert.Equal(name, ImapUtf7.DecodeFolderName(wire));
        }

        [Fact]
        public void FolderNameCodec_KeepsAnUnterminatedShiftAsText()
        {
            Assert.Equal("Inbox &AOk", ImapUtf7.DecodeFolderName("Inbox &AOk"));
        }
    }
}
