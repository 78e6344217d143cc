/*
 * Part of the IMAP client that selects a folder and reads its message count, and searches by UID
 * and fetches per-message details in batches. It also lists subscribed folders and opens a plain,
 * SSL or TLS connection before logging in. Each command is written with SendCommandAsync and its
 * reply is then collected with ReadResponseAsync, so the two calls stay paired in that order.
 */
#pragma warning disable 1591

namespace IxneVexMail
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    internal partial class Imap4 : ProtocolBase
    {
        /// <summary>
        /// Returns the number from the first reply line containing " EXISTS", e.g. "* 12 EXISTS"
        /// gives "* 12", then the text after the first space, "12", so 12; returns 0 if no line
        /// parses.
        /// </summary>
        public async Task<int> SelectFolderAsync()
        {
            this.CheckConnection();
            int result = 0;
            string command = string.Format("SELECT \"{0}\"", ImapFolderName.Encode(this._FolderName));
            await this.SendCommandAsync(command);
            TaggedResponse[] responses = await this.ReadResponseAsync();
            // Set once the reply has been read, before its lines are inspected, so it does not
            // depend on an EXISTS line being found.
            this._SelectedFolder = true;
            for (int i = 0; i < responses.Length; i++)
            {
                string upper = responses[i].ToString().ToUpper();
                int index = upper.IndexOf(" EXISTS");
                if (index != -1)
                {
                    upper = upper.Substring(0, index).Trim();
                    index = upper.IndexOf(' ');
                    if (index != -1)
                    {
                        upper = upper.Substring(index + 1);
                        if (int.TryParse(upper, out result))
                        {
                            return result;
                        }
                    }
                }
            }
            return result;
        }

        public async Task<MailInfo[]> UIDSearchAsync(string filter, bool envelope)
        {
            this.CheckConnection();
            List<string> retVal = new List<string>();
            // The filter is inserted verbatim; with _IMAP4UIDCharset set, the search is declared
            // as UTF-8.
            string message = this._IMAP4UIDCharset ? string.Format("UID SEARCH CHARSET UTF-8 {0}", filter) : string.Format("UID SEARCH {0}", filter);
            await this.SendCommandAsync(message);
            TaggedResponse[] responses = await this.ReadResponseAsync();
            for (int i = 0; i < responses.Length; i++)
            {
                ResponseParser t = new ResponseParser(responses[i]);
                t.SkipTag();
                // Only lines whose first atom after the tag is SEARCH (case-insensitive) are read;
                // every number token after it is a UID, and other token kinds are skipped.
                if (string.Compare(t.ReadAtom().Value.ToString(), "SEARCH", true) == 0)
                {
                    while (true)
                    {
                        ResponseToken s = t.ReadToken();
                        if (s.Type == ResponseTokenType.End)
                        {
                            break;
                        }
                        if (s.Type == ResponseTokenType.Number)
                        {
                            retVal.Add((string) s.Value);
                        }
                    }
                }
            }
            return await this.FetchMessagesAsync(retVal.ToArray(), envelope);
        }

        private async Task<MailInfo[]> FetchMessagesAsync(string[] uids, bool envelope)
        {
            List<MailInfo> retVal = new List<MailInfo>();
            // UID-only mode skips the FETCH round trip, so each result holds just its UID and its
            // 1-based position in the search order.
            if (this._MailClient._IMAP4UIDOnly)
            {
                for (int i = 0; i < uids.Length; i++)
                {
                    MailInfo info = new MailInfo();
                    info.UIDL = uids[i];
                    info.Index = i + 1;
                    retVal.Add(info);
                }
                return retVal.ToArray();
            }
            // UIDs are sent at most 1024 per FETCH, e.g. 2500 UIDs go as 1024, 1024 and 452.
            int num = 0x400;
            int num2 = uids.Length;
            int position = 0;
            while (num2 > 0)
            {
                int num3 = (num2 > num) ? num : num2;
                StringBuilder commandBuilder = new StringBuilder();
                for (int i = 0; i < num3; i++)
                {
                    commandBuilder.Append(uids[position++]);
                    commandBuilder.Append(",");
                }
                num2 -= num3;
                // Drops the trailing comma so the UIDs form a comma-separated set.
                string str = commandBuilder.ToString().Trim(" \t\r\n,".ToCharArray());
                if (envelope)
                {
                    await this.SendCommandAsync(string.Format("UID FETCH {0} (UID RFC822.SIZE FLAGS ENVELOPE)", str));
                }
                else
                {
                    await this.SendCommandAsync(string.Format("UID FETCH {0} (UID RFC822.SIZE FLAGS)", str));
                }
                TaggedResponse[] sresponse = await this.ReadResponseAsync();
                for (int i = 0; i < sresponse.Length; i++)
                {
                    // Results for which ProcessKey returns null are skipped; Index counts only
                    // kept items and keeps rising across batches.
                    MailInfo item = this.ProcessKey(sresponse[i], envelope);
                    if (item != null)
                    {
                        item.Index = retVal.Count + 1;
                        retVal.Add(item);
                    }
                }
                commandBuilder.Remove(0, commandBuilder.Length);
                commandBuilder = null;
            }
            return retVal.ToArray();
        }

        public async Task<TaggedResponse[]> GetSubFoldersAsync()
        {
            try
            {
                // Lists subscribed folders matching any name; a server error yields an empty array
                // instead of an exception.
                await this.SendCommandAsync("LSUB \"\" \"*\"");
                return await this.ReadResponseAsync();
            }
            catch (MailServerException)
            {
                return new TaggedResponse[0];
            }
        }

        protected override async Task ConnectAsync()
        {
            // Without SSL a plain socket is used. Explicit SSL, or automatic mode on any port
            // other than 143, uses an SSL socket from the start; all other SSL cases use the TLS
            // socket.
            if (!this._MailServer.SSLConnection)
            {
                await this.CreateSocketAsync();
                await this.LogInAsync();
            }
            else if ((this._MailServer.SSLType == SSLConnectType.ConnectSSL) || ((this._MailServer.SSLType == SSLConnectType.ConnectSSLAuto) && (this._MailServer.Port != 143)))
            {
                await this.CreateSSLSocketAsync();
                await this.LogInAsync();
            }
            else
            {
                await this.CreateTLSSocketAsync();
                await this.LogInAsync();
            }
        }
    }
}
