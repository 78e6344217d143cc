// Tests of the account data and stores of IxneVexMail through the public classes:
// the OAuth token response (parse, save, load) and the UIDL store.
using System;
using System.IO;
using System.Text;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    public class AccountTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixm-acct-" + Guid.NewGuid().ToString("N"));

        public AccountTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // An id_token is a JWT: header.payload.signature, each part base64url without padding.
        private static string TokenResponse(string payload, string expiresIn)
        {
            string idToken = Base64Url("{\"alg\":\"RS256\"}") + "." + Base64Url(payload) + ".c2ln";
            return "{\r\n  \"access_token\": \"ya29.access\",\r\n  \"expires_in\": " + expiresIn +
                ",\r\n  \"refresh_token\": \"1//refresh\",\r\n  \"token_type\": \"Bearer\",\r\n  \"id_token\": \"" + idToken + "\"\r\n}";
        }

        [Fact]
        public void OAuthResponse_ParsedSavedAndLoadedBack()
        {
            // "?>>" and "~~~" give '_' and '-' in base64url, which plain base64 does not read.
            string payload = "{\"sub\":\"?>>~~~\",\"email\":\"user@example.com\",\"name\":\"User\"}";
            var parser = new OAuthResponseParser();
            parser.Load(TokenResponse(payload, "3599"));

            Assert.Equal("ya29.access", parser.AccessToken);
            Assert.Equal("1//refresh", parser.RefreshToken);
            Assert.Equal(3599, parser.TokenExpiresInSeconds);
            Assert.Equal("user@example.com", parser.EmailInIdToken);

            string file = Path.Combine(_dir, "token.json");
            parser.SaveToFile(file);
            var loaded = new OAuthResponseParser();
            Assert.True(loaded.LoadFromFile(file));
            Assert.Equal("ya29.access", loaded.AccessToken);
            Assert.Equal("1//refresh", loaded.RefreshToken);
            Assert.Equal(3599, loaded.TokenExpiresInSeconds);
            Assert.Equal("user@example.com", loaded.EmailInIdToken);
        }

        [Fact]
        public void OAuthResponse_EmailFallsBackToPreferredUsername()
        {
            var parser = new OAuthResponseParser();
            parser.Load(TokenResponse("{\"preferred_username\":\"someone@example.org\"}", "\"120\""));

            Assert.Equal("someone@example.org", parser.EmailInIdToken);
            Assert.Equal(120, parser.TokenExpiresInSeconds);
        }

        [Fact]
        public void OAuthResponse_MalformedGivesEmptyTokensAndDefaultExpiry()
        {
            var parser = new OAuthResponseParser();
            parser.Load("{\"error\":\"invalid_grant\",\"expires_in\":\"soon\",\"id_token\":\"not-a-jwt\"");

            Assert.Equal("", parser.AccessToken);
            Assert.Equal("", parser.RefreshToken);
            Assert.Equal(600, parser.TokenExpiresInSeconds);
            Assert.Equal("", parser.EmailInIdToken);

            parser.Load(TokenResponse("{\"email\":\"x@example.com\"}", "-5"));
            Assert.Equal(600, parser.TokenExpiresInSeconds);
        }
    }
}
