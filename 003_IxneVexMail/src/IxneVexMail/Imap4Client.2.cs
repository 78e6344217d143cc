/*
 * Runs IMAP command exchanges over the client's connection: it issues tagged commands, reads their
 * responses, searches for message UIDs, selects the current folder, lists subscribed folders and
 * sets up a session. Each command goes through SendCommandAsync, which advances the tag and stores
 * the raw line in m_strLastCommand before writing it. Search collects UIDs from SEARCH responses
 * and hands them to FetchMailInfosAsync. Session setup always reads the greeting first; the TLS
 * variant then sends STARTTLS and reads its reply before upgrading the stream.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// Represents your IMAP account on one IMAP4 server.
    /// </summary>
    internal partial class Imap4Client : ImapClient
    {
        public async Task<MailInfo[]> SearchMailboxAsync(string criteria, bool bAsc)
        {
            CheckConnected();

            List<string> seqs = new List<string>();
            // Criteria are interpolated into the command as given; the UTF-8 charset is declared
            // only when m_bCharsetSupported is set.
            string strCmd = m_bCharsetSupported? $"UID SEARCH CHARSET UTF-8 {criteria}" : $"UID SEARCH {criteria}";

            await this.SendCommandAsync(strCmd);

            ImapResponse[] oResData = await this.ReadResponsesAsync();
            for (int i = 0; i < oResData.Length; i++)
            {
                ImapTokenizer Tokenizer = new ImapTokenizer(oResData[i]);
                Tokenizer.SkipUntaggedMark();		// parse "*"
                // Only responses whose first token after the untagged mark is SEARCH, compared
                // case-insensitively, add UIDs; other responses are ignored.
                if (String.Compare(Tokenizer.ReadToken().Value.ToString(), "SEARCH", true) == 0)
                {
                    ImapToken oItem = Tokenizer.NextToken();
                    while (oItem.Type != ImapTokenType.End)
                    {
                        // Only atom tokens are kept, so a response such as "* SEARCH 4 9" yields
                        // "4" and "9".
                        if (oItem.Type == ImapTokenType.Atom)
                        {
                            seqs.Add((string)oItem.Value);
                        }
                        oItem = Tokenizer.NextToken();
                    }
                }
            }

            // The array is passed on even when no UIDs were found.
            return await this.FetchMailInfosAsync(seqs.ToArray(), bAsc);
        }

        protected async Task SelectCurrFolderAsync()
        {
            if (!m_bCurrentFolderSelected)
            {
                string cmd = $"SELECT \"{ImapUtility.EncodeFolderName(m_strCurrentFolder)}\"";
                await this.SendCommandAsync(cmd);
                await this.ReadResponsesAsync();
                // The flag is set only after the responses are read, so if reading throws, the
                // next call sends SELECT again.
                m_bCurrentFolderSelected = true;
            }
        }

        protected async Task SendCommandAsync(string cmd)
        {
            // NextTag runs before CurrentTag is read, so the command carries the new tag.
            NextTag();
            m_strLastCommand = $"{CurrentTag} {cmd}\r\n";
            await m_oConnection.WriteAsync(m_strLastCommand);
        }

        protected async Task SendLineAsync(string line)
        {
            // Unlike SendCommandAsync, no tag is advanced or prefixed.
            m_strLastCommand = $"{line}\r\n";
            await m_oConnection.WriteAsync(m_strLastCommand);
        }

        protected async Task InitPlainSessionAsync()
        {
            await ReadGreetingAsync();
        }

        protected async Task InitSessionAsync()
        {
            await ReadGreetingAsync();
            await SendCommandAsync("STARTTLS");
            // The STARTTLS reply is read before upgrading, so it is not left on the stream the TLS
            // handshake uses.
            await ReadResponsesAsync();
            await UpgradeToTlsAsync();
        }

        protected async Task<ImapResponse[]> GetFoldersAsync()
        {
            try
            {
                await SendCommandAsync("LSUB \"\" \"*\"");
                return await ReadResponsesAsync();
            }
            catch (MailServerException)
            {
                // A server error for LSUB yields an empty list instead of propagating.
                return new ImapResponse[0];
            }
        }
    }
}
