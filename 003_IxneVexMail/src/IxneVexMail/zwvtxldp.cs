/*
 * Authenticates an IMAP session with the mechanism chosen by zvcswyvu.AuthType: NTLM, XOAUTH2 or
 * CRAM-MD5, and plain LOGIN for any other value. Each mechanism passes its command text to
 * zbnibcfk, trades base64 lines through zbnibcfn and zbnibcfl where the exchange needs them, and
 * ends with zbnibcfm. zvcswyvt.zytylduf runs after whichever mechanism returns.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// Summary description for IMap.
    /// </summary>
    internal partial class zwvtxldp : zwvtxldz
    {
        private async System.Threading.Tasks.Task AuthenticateAsync()
        {
            if (this.zvcswyvu.AuthType == ServerAuthType.AuthNTLM)
            {
                await this.AuthenticateNtlmAsync();
            }
            else if (this.zvcswyvu.AuthType == ServerAuthType.AuthXOAUTH2)
            {
                await this.AuthenticateXOAuth2Async();
            }
            else if (this.zvcswyvu.AuthType == ServerAuthType.AuthCRAM5)
            {
                await this.AuthenticateCramMd5Async();
            }
            else
            {
                await this.LoginAsync();
            }

            // Reached only when the chosen mechanism completed without throwing, since awaited
            // exceptions propagate out first.
            this.zvcswyvt.zytylduf();
        }

        private async System.Threading.Tasks.Task AuthenticateNtlmAsync()
        {
            string response;
            byte[] token;
            
            await this.zbnibcfk("AUTHENTICATE NTLM");
            response = await this.zbnibcfn();
            
            zwvtxlck authenticator = new zwvtxlck();

            authenticator.zlejecug("NTLM", this.zvcswyvu.User, this.zvcswyvu.Password);

            // The first call takes null because no challenge exists yet; the second call on this
            // same authenticator receives the server's challenge, so both calls need this instance
            // in this order.
            token = authenticator.zlejecuj(null);

            string negotiateMessage = System.Convert.ToBase64String(token);
            await this.zbnibcfl(negotiateMessage);

            response = await this.zbnibcfn();
            // Substring(1) drops the leading '+' of the continuation line and Trim removes the
            // space, leaving the base64 challenge.
            byte[] challenge = System.Convert.FromBase64String(response.Substring(1).Trim());

            token = authenticator.zlejecuj(challenge);
            string authenticateMessage = System.Convert.ToBase64String(token);
            await this.zbnibcfl(authenticateMessage);

            await this.zbnibcfm();
        }

        private async System.Threading.Tasks.Task AuthenticateXOAuth2Async()
        {
            string authString = 
                string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", this.zvcswyvu.User, this.zvcswyvu.Password);
            byte[] authBytes = System.Text.Encoding.UTF8.GetBytes(authString);

            string encodedAuth = System.Convert.ToBase64String(authBytes);
            await this.zbnibcfk(string.Format("AUTHENTICATE XOAUTH2 {0}", encodedAuth));

            var reply = await this.zvcswyvv.zsmepmfb(2048);
            // A '+' reply is answered with an empty line before the final result is read; a '*'
            // line goes straight to zbnibcfm; any other reply goes to zwvtxldq.zysysunr with
            // zndgcllt.
            if (reply[0] == '+')
            {
                await this.zbnibcfl("");
                await this.zbnibcfm();
            }
            else if (reply[0] == '*')
            {
                await this.zbnibcfm();
            }
            else
            {
                zwvtxldq.zysysunr(reply, zndgcllt);
            }
        }

        private async System.Threading.Tasks.Task AuthenticateCramMd5Async()
        {
            string response;

            await this.zbnibcfk("AUTHENTICATE CRAM-MD5");
            response = await this.zbnibcfn();
            byte[] bc = System.Convert.FromBase64String(response.Substring(1).Trim());

            // Password bytes are the key and the decoded challenge the data; the digest is joined
            // to the user by one space and sent base64-encoded.
            string digest = zwvtxlco.zwnihloe((System.Text.Encoding.Default.GetBytes(zvcswyvu.Password)), bc);

            string toBeHashed = string.Format("{0} {1}", zvcswyvu.User, digest);

            byte[] bBuf = System.Text.Encoding.Default.GetBytes(toBeHashed);

            await this.zbnibcfl(System.Convert.ToBase64String(bBuf));
            await this.zbnibcfm();
        }

        private async System.Threading.Tasks.Task LoginAsync()
        {
            string command;

            // A non-empty password not starting with a double quote is quoted after escaping
            // backslashes, then quotes, so a"b is sent as "a\"b"; otherwise it is sent unchanged.
            if (zvcswyvu.Password.Length > 0 && zvcswyvu.Password[0] != '\"')
            {
                command = String.Format("LOGIN {0} \"{1}\"",
                        this.zvcswyvu.User,
                        this.zvcswyvu.Password.Replace("\\", "\\\\").Replace("\"", "\\\""));

            }
            else
            {
                command = "LOGIN " + this.zvcswyvu.User + " " + this.zvcswyvu.Password;
            }

            await this.zbnibcfk(command);
            await this.zbnibcfm();
        }
    }
}
