using Xunit;

namespace IxneVexMail.Tests
{
    /// <summary>
    /// Transport-layer rules the mail jobs rest on. Job 5 (IMAP4 folders): folder names go to and
    /// come from the server in modified UTF-7 (RFC 3501 5.1.3) through the code's own codec, since
    /// Encoding.GetEncoding("utf-7") throws on .NET.
    /// </summary>
    public class TransportTests
    {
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
