/*
 * Handles the POP3 and IMAP handshake steps: reading the server greeting, switching to TLS,
 * logging in with plain credentials, APOP or CRAM-MD5, and asking an IMAP server for its folder
 * hierarchy delimiter. Each step writes its command text to lastCommand, sends it with
 * SendTextAsync, and checks the CommandResponse returned by ConnectAsync3. IMAP commands carry a
 * tag built from NextCommandTag, and success means the reply starts with OK. POP3 success means
 * the reply starts with '+'. ReadGreetingAsync must run before the POP3 APOP login, because the
 * greeting timestamp it stores becomes part of the APOP digest. Each failure throws MailException
 * with code "0" and the raw server response.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        // Timestamp from the POP3 greeting, used in the APOP digest.
        private string apopGreetingTimestamp = "";

        private async Task LoadFolderDelimiterAsync()
        {
            // The flag is cleared first so that a failed call leaves it false.
            isFolderSelected = false;
            CommandResponse response = null;

            // Tags are "A" plus a four-digit number, so 7 gives "A0007".
            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            lastCommand = string.Format("{0} LIST \"\" \"\"\r\n", tag);
            await SendTextAsync(lastCommand);

            response = await ConnectAsync3(tag);
            // The comparison only looks at the first two characters, ignoring case, so "ok LIST
            // completed" passes.
            if (string.Compare(response.Reply, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.RawResponse);
            }

            // The first token read from the raw response becomes the LIST line that is split
            // below.
            ByteCursor cursor = (ByteCursor)response.RawResponse;
            string listLine = "";
            TryReadToken(cursor, ref listLine);

            string[] tokens = SplitTokens(listLine);
            if (tokens.Length < 4)
            {
                throw new MailException("0", response.RawResponse);
            }

            // The fourth token holds the delimiter. For example, a token "/" in quotes trims to
            // "/" and sets folderDelimiter to '/'.
            string delimiter = tokens[3];
            // Quotes and whitespace are trimmed, so a quoted "/" gives '/'. An empty result, such
            // as an empty quoted string, is rejected, and so is NIL.
            delimiter = delimiter.Trim("\" \t".ToCharArray());
            if (delimiter.Length == 0 || string.Equals(tokens[3], "NIL", StringComparison.OrdinalIgnoreCase))
            {
                throw new MailException("0", response.RawResponse);
            }

            folderDelimiter = delimiter[0];
            // A delimiter that trims to two backslashes, as sent for an escaped backslash, sets
            // isFolderSelected. The delimiter itself is stored as a single '\'.
            if (delimiter.Length > 1 && delimiter[0] == '\\' && delimiter[1] == '\\')
            {
                isFolderSelected = true;
            }
        }

        private async Task LoginAsync(AccountSettings settings)
        {
            // AuthCRAM5 goes to LogoutAsync3, and every other type goes to AuthenticateAsync. In
            // both calls the last arguments are null or false.
            if (settings.AuthType == AuthType.AuthCRAM5)
            {
                await LogoutAsync3(settings, null, null);
            }
            else
            {
                await AuthenticateAsync(settings, null, false);
            }
        }

        private async Task LoginPlainAsync(AccountSettings settings)
        {
            CommandResponse response = null;

            // POP3 sends the user and password as two separate commands. Each must get a '+' reply
            // before the next step runs.
            if (settings.Protocol == ServerProtocol.Pop3)
            {
                lastCommand = string.Format("USER {0}\r\n", settings.User);
                await SendTextAsync(lastCommand);

                response = await ConnectAsync3("");
                if (response.Reply[0] != '+')
                {
                    throw new MailException("0", response.RawResponse);
                }

                lastCommand = string.Format("PASS {0}\r\n", settings.Password);
                await SendTextAsync(lastCommand);

                response = await ConnectAsync3("");
                if (response.Reply[0] != '+')
                {
                    throw new MailException("0", response.RawResponse);
                }
                return;
            }

            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            // Both values go through QuoteImapString, so spaces or quotes in them cannot split the
            // LOGIN arguments.
            lastCommand = string.Format("{0} LOGIN {1} {2}\r\n", tag, QuoteImapString(settings.User), QuoteImapString(settings.Password));
            await SendTextAsync(lastCommand);

            response = await ConnectAsync3(tag);
            if (string.Compare(response.Reply, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.RawResponse);
            }
        }

        private static string QuoteImapString(string value)
        {
            // A null value becomes an empty quoted string.
            if (value == null)
            {
                return "\"\"";
            }

            // CR and LF are removed. Backslashes are escaped before quotes so that the backslashes
            // added for quotes are not doubled. For example, a"b\c becomes "a\"b\\c".
            string escaped = value.Replace("\r", "").Replace("\n", "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            return "\"" + escaped + "\"";
        }

        private async Task LoginCramMd5Async(AccountSettings settings)
        {
            CommandResponse response = null;

            if (settings.Protocol == ServerProtocol.Pop3)
            {
                // The APOP digest is MD5 over the greeting timestamp followed by the password.
                // When no timestamp was found, only the password is hashed.
                CryptographicHash hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).CreateHash();
                hash.Append(CryptographicBuffer.CreateFromByteArray(Encoding.UTF8.GetBytes(apopGreetingTimestamp + settings.Password)));
                byte[] digest = null;
                CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out digest);

                StringBuilder hexDigest = new StringBuilder();
                for (int i = 0; i < digest.Length; i++)
                {
                    // Lowercase two-digit hex turns the 16-byte digest into 32 characters.
                    hexDigest.Append(digest[i].ToString("x2"));
                }

                lastCommand = string.Format("APOP {0} {1}\r\n", settings.User, hexDigest.ToString());
                await SendTextAsync(lastCommand);

                response = await ConnectAsync3("");
                if (response.Reply[0] != '+')
                {
                    throw new MailException("0", response.RawResponse);
                }
                return;
            }

            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            lastCommand = string.Format("{0} AUTHENTICATE CRAM-MD5\r\n", tag);
            await SendTextAsync(lastCommand);

            // The server must first answer with a '+' continuation. Its Reply text is the Base64
            // challenge.
            response = await ConnectAsync3("+");
            if (response.RawResponse[0] != '+')
            {
                throw new MailException("0", response.RawResponse);
            }

            byte[] challenge = Convert.FromBase64String(response.Reply);
            byte[] key = Encoding.UTF8.GetBytes(settings.Password);
            byte[] hmac = new byte[16];
            // ComputeHmacMd5 fills the 16-byte buffer from the decoded challenge and the UTF-8
            // password.
            ComputeHmacMd5(challenge, key, hmac);

            StringBuilder hexHmac = new StringBuilder();
            for (int j = 0; j < hmac.Length; j++)
            {
                hexHmac.Append(hmac[j].ToString("x2"));
            }

            // The answer is the user name, a space and the hex value, sent as one Base64 line. The
            // tagged OK reply that follows completes the exchange.
            string credentials = string.Format("{0} {1}", settings.User, hexHmac.ToString());
            byte[] credentialBytes = Encoding.UTF8.GetBytes(credentials);
            lastCommand = string.Format("{0}\r\n", Convert.ToBase64String(credentialBytes));
            await SendTextAsync(lastCommand);

            response = await ConnectAsync3(tag);
            if (string.Compare(response.Reply, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.RawResponse);
            }
        }

        private async Task ReadGreetingAsync()
        {
            CommandResponse response = await ConnectAsync3("*");

            if (connectionSettings.Protocol == ServerProtocol.Pop3)
            {
                // POP3 greetings need a leading '+'. IMAP greetings need a Reply that starts with
                // OK.
                if (response.Reply[0] != '+')
                {
                    throw new MailException("0", response.RawResponse);
                }
                // The timestamp runs from the first '<' to the next '>', both included. For
                // example, "+OK ready <abc>" stores "<abc>". If either bracket is missing, the
                // stored value is empty.
                int stampStart = response.Reply.IndexOf('<');
                int stampEnd = stampStart < 0 ? -1 : response.Reply.IndexOf('>', stampStart);
                apopGreetingTimestamp = stampEnd < 0 ? "" : response.Reply.Substring(stampStart, stampEnd - stampStart + 1);
            }
            else if (string.Compare(response.Reply, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.RawResponse);
            }
        }

        private async Task StartTlsAsync()
        {
            CommandResponse response = null;

            // Only the server's agreement to STLS or STARTTLS is checked here. The TLS upgrade
            // itself happens elsewhere, after this returns.
            if (connectionSettings.Protocol == ServerProtocol.Pop3)
            {
                lastCommand = string.Format("STLS\r\n");
                await SendTextAsync(lastCommand);

                response = await ConnectAsync3("");
                if (response.Reply[0] != '+')
                {
                    throw new MailException("0", response.RawResponse);
                }
                return;
            }

            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            lastCommand = string.Format("{0} STARTTLS\r\n", tag);
            await SendTextAsync(lastCommand);

            response = await ConnectAsync3(tag);
            if (string.Compare(response.Reply, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.RawResponse);
            }
        }
    }
}
