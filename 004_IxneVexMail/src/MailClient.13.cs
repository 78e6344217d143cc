/*
 * Implements folder and message-list queries for the mail client over IMAP and Exchange WebDAV.
 * Each IMAP path builds a tagged command from NextCommandTag, stores it in previousCommand, sends
 * it through ConnectAsync3 and reads the tagged reply with SendCommandAsync. A reply whose name
 * does not start with OK raises MailException. GetMailInfosCoreAsync selects defaultFolder, then
 * either fetches UID, size and flags for each message or, when filters are set, hands off to
 * RefreshCoreAsync, which runs a search; both paths fill the shared attachments list. Folder
 * UIDVALIDITY and message counts are read out of SELECT replies by scanning the text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Windows.Data.Xml.Dom;
using Windows.Security.Cryptography.Core;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Networking.Connectivity;
using Windows.Networking.Proxy;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    public sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Holds the client and target folder so a folder UID refresh can be started later as a
        /// task that takes a cancellation token. Both fields must be set before RunAsync is called,
        /// and the token is not passed on.
        /// </summary>
        private sealed class RefreshFolderUIDClosure
        {
            public MailClient Owner;
            public MailFolder Folder;

            internal global::System.Threading.Tasks.Task RunAsync(CancellationToken token)
            {
                return Owner.RefreshFolderUIDCoreAsync(Folder);
            }
        }

        /// <summary>
        /// Counts visible items in defaultFolder over WebDAV by sending a SEARCH whose SQL groups
        /// DAV:visiblecount by DAV:isfolder. It returns the visiblecount of the first response
        /// element whose status text contains 200.
        /// </summary>
        async global::System.Threading.Tasks.Task<int> GetWebDavFolderCountAsync()
        {
            // Works on a copy of mailServer, so building the URL and sending the request use one
            // snapshot of the settings.
            ServerSettings param = mailServer.Copy();
            string ServerUrl = BuildExchangeUrl(param);
            
            string rfcMethod = "SEARCH";
            string szMailbox = defaultFolder;

            string request = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\">" +
                        "<D:sql>SELECT \"DAV:visiblecount\" FROM \"" + szMailbox + "\"  GROUP BY \"DAV:isfolder\" </D:sql></D:searchrequest>";

            // AuthenticateAsync is awaited with the request body before the request itself is
            // sent.
            await AuthenticateAsync(request);

            byte[] requestData = Encoding.UTF8.GetBytes(request);

            string szResponse = await SendRequestAsync(ServerUrl, rfcMethod, "text/xml", param.User, param.Password, requestData, null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(szResponse);
            // Prefix map for the namespace-aware XPath queries below; only the "a" prefix, bound
            // to DAV:, is used in this method.
            PropertySet ns_mgr = new PropertySet
            {
                { "a", "DAV:" },
                { "b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882" },
                { "d", "urn:schemas:httpmail:" },
                { "e", "http://schemas.microsoft.com/mapi/proptag/" }
            };

            var nodes = doc.DocumentElement.SelectNodesNS("a:response", ns_mgr);

            int nCount = nodes.Count;
            for (int i = 0; i < nCount; i++)
            {
                // A response whose propstat status lacks 200 is skipped; for example "HTTP/1.1 200
                // OK" matches, its visiblecount is parsed, and a non-numeric count makes
                // Int32.Parse throw.
                if (nodes[i].SelectSingleNodeNS("a:propstat/a:status", ns_mgr).InnerText.IndexOf("200") != -1)
                {
                    return Int32.Parse(nodes[i].SelectSingleNodeNS("a:propstat/a:prop/a:visiblecount", ns_mgr).InnerText);
                }
            }

            // Reached when no response reports 200, so the raw server text becomes the exception
            // message.
            throw new Exception(szResponse);
        }

        /// <summary>
        /// Selects defaultFolder over IMAP and returns the number from the untagged EXISTS line. It
        /// returns 0 when there is no such line, no space before the number, or the number fails to
        /// parse.
        /// </summary>
        async global::System.Threading.Tasks.Task<int> GetDefaultFolderCountAsync()
        {
            string cmd = string.Format("A{0}", NextCommandTag().ToString("d4"));

            string szPath = defaultFolder;
            
            // With isSecure, backslashes in the path are doubled before it is quoted; otherwise
            // the path is sent as is.
            if (isSecure)
            {
                previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", cmd, szPath.Replace("\\", "\\\\"));
            }
            else
            {
                previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", cmd, szPath);
            }

            await ConnectAsync3(previousCommand);

            CommandResponse retsel = await SendCommandAsync(cmd);

            // Only the first two characters of the reply name are compared, ignoring case, so any
            // name starting with OK counts as success.
            if (String.Compare(retsel.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", retsel.Value);
            }

            String szRet = retsel.Value.ToUpper();
            int nResult = szRet.IndexOf(" EXISTS");

            if (nResult == -1)
            {
                return 0;
            }

            // Traced: for "* FLAGS (\SEEN)\r\n* 172 EXISTS", the text before " EXISTS" ends in "*
            // 172". The last space comes just before 172, and the trimmed tail "172" is parsed.
            szRet = szRet.Substring(0, nResult).Trim();

            nResult = szRet.LastIndexOf(" ");
            if (nResult == -1)
            {
                return 0;
            }

            szRet = szRet.Substring(nResult).Trim();
            int count = 0;

            try
            {
                count = Int32.Parse(szRet);                
            }
            catch (Exception)
            {
            }

            return count;
        }

        /// <summary>
        /// Selects the folder's ServerPath over IMAP and stores its UIDVALIDITY value in folder.kz.
        /// POP3, EWS and WebDAV are refused up front, before any command tag is taken.
        /// </summary>
        async global::System.Threading.Tasks.Task RefreshFolderUIDCoreAsync(MailFolder folder)
        {
            if (mailServer.Protocol == MailProtocol.POP3)
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");

            if (mailServer.Protocol == MailProtocol.ExchangeEWS || mailServer.Protocol == MailProtocol.ExchangeWebDAV)
                throw new MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
            
            string cmd = string.Format("A{0}", NextCommandTag().ToString("d4"));

            string szPath = folder.ServerPath;

            if (isSecure)
            {
                previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", cmd, szPath.Replace("\\", "\\\\"));
            }
            else
            {
                previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", cmd, szPath);
            }
            
            await ConnectAsync3(previousCommand);

            CommandResponse retsel = await SendCommandAsync(cmd);
            
            if (String.Compare(retsel.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", retsel.Value);
            }

            String szRet = retsel.Value.ToUpper();
            // If the SELECT reply has no UIDVALIDITY token, or nothing ends the value, folder.kz
            // keeps its previous value.
            int nResult = szRet.IndexOf("UIDVALIDITY ");

            if (nResult != -1)
            {
                szRet = szRet.Substring(nResult + "UIDVALIDITY ".Length).Trim();
                // The value ends at the first space, bracket, parenthesis, CR, LF or tab; for
                // example "[UIDVALIDITY 3857529045] UIDS VALID" yields "3857529045".
                nResult = szRet.IndexOfAny(" ])\r\n\t".ToCharArray());
                if (nResult != -1)
                {
                    szRet = szRet.Substring(0, nResult);
                    folder.kz = szRet;
                }
            }
        }

        /// <summary>
        /// Makes a value fit inside a double-quoted IMAP string. Backslashes are doubled first so
        /// the backslashes added for quotes are not doubled again, and CR and LF are dropped so the
        /// value cannot end the command line. For example, a"b\c becomes a\"b\\c.
        /// </summary>
        static string EscapeQuoted(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Replaces the contents of attachments with the results of a search whose criteria come
        /// from mailInfosParam and always start with ALL.
        /// </summary>
        async global::System.Threading.Tasks.Task RefreshCoreAsync()
        {
            attachments.Clear();
            string szWim = "ALL ";

            // SeqRange wins over UIDRange, and NewOnly wins over ReadOnly, when both flags of a
            // pair are set. For example, SeqRange "1:50", NewOnly and sender bob give "ALL 1:50
            // UNSEEN FROM \"bob\"".
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.SeqRange) == MailInfoOptions.SeqRange)
            {
                szWim += mailInfosParam.SeqRange;
                szWim += " ";
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.UIDRange) == MailInfoOptions.UIDRange)
            {
                szWim += String.Format("UID {0} ", mailInfosParam.UIDRange);
            }

            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.NewOnly) == MailInfoOptions.NewOnly)
            {
                szWim += "UNSEEN ";
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.ReadOnly) == MailInfoOptions.ReadOnly)
            {
                szWim += "SEEN ";
            }

            if (mailInfosParam.SenderContains.Length > 0)
            {
                szWim += String.Format("FROM \"{0}\" ", EscapeQuoted(mailInfosParam.SenderContains));
            }

            if (mailInfosParam.SubjectContains.Length > 0)
            {
                szWim += String.Format("SUBJECT \"{0}\" ", EscapeQuoted(mailInfosParam.SubjectContains));
            }

            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.DateRange) == MailInfoOptions.DateRange)
            {
                // A bound is added only when it differs from DateTime.MinValue or
                // DateTime.MaxValue, so either side of the range can be left open.
                if (mailInfosParam.DateRange.SINCE > DateTime.MinValue)
                {
                    szWim += String.Format("SINCE {0} ", FormatDate(mailInfosParam.DateRange.SINCE));
                }

                if (mailInfosParam.DateRange.BEFORE < DateTime.MaxValue)
                {
                    szWim += String.Format("BEFORE {0} ", FormatDate(mailInfosParam.DateRange.BEFORE));
                }
            }

            // Removes the trailing space left by each appended criterion.
            szWim = szWim.TrimEnd();

            IList<MailItem> mails = await SearchMailAsync(szWim);

            int nCount = mails.Count;
            for (int i = 0; i < nCount; i++)
            {
                attachments.Add(mails[i]);
            }
        }

        /// <summary>
        /// Selects defaultFolder, then loads one MailItem per message into attachments. The items
        /// come either from a FETCH of UID, RFC822.SIZE and FLAGS (UID only when imap4UidOnly) or,
        /// if any filter is set, from RefreshCoreAsync.
        /// </summary>
        async global::System.Threading.Tasks.Task GetMailInfosCoreAsync()
        {
            string cmd = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string szPath = defaultFolder;

            if (isSecure)
            {
                previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", cmd, szPath.Replace("\\", "\\\\"));
            }
            else
            {
                previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", cmd, szPath);
            }

            await ConnectAsync3(previousCommand);

            CommandResponse retsel = await SendCommandAsync(cmd);

            if (String.Compare(retsel.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", retsel.Value);
            }

            // An empty mailbox reports " 0 EXISTS" and returns before any FETCH is sent. This
            // return and the end of the FETCH path set authenticated; the search path returns
            // without setting it.
            if (retsel.Value.ToUpper().IndexOf(" 0 EXISTS\r\n") != -1)
            {
                authenticated = true;
                return;
            }

            // A fresh tag is taken for the FETCH. The default range 1:* covers every message and
            // is replaced below when SeqRange or UIDRange is set.
            cmd = string.Format("A{0}", NextCommandTag().ToString("d4"));
            previousCommand = string.Format("{0} FETCH 1:* (UID RFC822.SIZE FLAGS)\r\n", cmd);
            if (imap4UidOnly)
            {
                previousCommand = string.Format("{0} FETCH 1:* (UID)\r\n", cmd);
            }

            // Any subject, sender, read-state or date filter sends the request to a server-side
            // search instead of FETCH, and the FETCH text built above goes unused.
            bool fSearch = false;
            if (mailInfosParam.SubjectContains.Length > 0)
            {
                fSearch = true;
            }
            else if (mailInfosParam.SenderContains.Length > 0)
            {
                fSearch = true;
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.NewOnly) == MailInfoOptions.NewOnly)
            {
                fSearch = true;
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.ReadOnly) == MailInfoOptions.ReadOnly)
            {
                fSearch = true;
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.DateRange) == MailInfoOptions.DateRange)
            {
                fSearch = true;
            }

            if (fSearch)
            {
                await RefreshCoreAsync();
                return;
            }

            // SeqRange takes precedence over UIDRange. The UID range is sent as UID FETCH, so the
            // server reads it as UIDs rather than sequence numbers.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.SeqRange) == MailInfoOptions.SeqRange)
            {
                previousCommand = string.Format("{0} FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", cmd, mailInfosParam.SeqRange);
                if (imap4UidOnly)
                {
                    previousCommand = string.Format("{0} FETCH {1} (UID)\r\n", cmd, mailInfosParam.SeqRange);
                }
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.UIDRange) == MailInfoOptions.UIDRange)
            {
                previousCommand = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", cmd, mailInfosParam.UIDRange);
                if (imap4UidOnly)
                {
                    previousCommand = string.Format("{0} UID FETCH {1} (UID)\r\n", cmd, mailInfosParam.UIDRange);
                }
            }

            await ConnectAsync3(previousCommand);

            CommandResponse retfetch = await SendCommandAsync(cmd);

            if (String.Compare(retfetch.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", retfetch.Value);
            }

            ByteCursor cursor = (ByteCursor)retfetch.Value;
            string line = "";
            int index = 1;

            // Reads untagged reply lines until the one that starts with the FETCH tag. The cursor
            // moves past each line by its length, whether the line was parsed or skipped.
            while (TryReadLine(cursor, ref line))
            {
                if (String.Compare(line, 0, cmd, 0, cmd.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    break;
                }

                // The line is upper-cased before the FETCH search, so the keywords below match in
                // any case; lines without FETCH are skipped.
                ByteCursor fetch = ByteCursor.km((ByteCursor)line.ToUpper(), "FETCH ");
                if (fetch == null)
                {
                    cursor += line.Length;
                    continue;
                }

                fetch += "FETCH ".Length;
                while (fetch.ckt == ' ' || fetch.ckt == '\t' || fetch.ckt == '(')
                {
                    fetch++;
                }

                MailItem info = new MailItem();

                ByteCursor start = ByteCursor.km(fetch, "UID ");
                if (start != null)
                {
                    start += "UID ".Length;
                    ByteCursor end = start.jz(" )");
                    // The UID runs to the next space or closing parenthesis, or to the end of the
                    // line, with stray spaces, parentheses and tabs trimmed. For example, "* 3
                    // FETCH (UID 101 RFC822.SIZE 2048 FLAGS (\SEEN))" gives UIDL 101 and Size
                    // 2048.
                    string szUid = (end == null) ? start.ToString() : start.ko(end - start);
                    info.UIDL = szUid.Trim(" )\t".ToCharArray());
                }

                start = ByteCursor.km(fetch, "RFC822.SIZE ");
                if (start != null)
                {
                    start += "RFC822.SIZE ".Length;
                    ByteCursor end = start.jz(" )");
                    string szSize = (end == null) ? start.ToString() : start.ko(end - start);
                    szSize = szSize.Trim(" )\t".ToCharArray());
                    // An unparsable size leaves Size at whatever value the new MailItem holds.
                    try
                    {
                        info.Size = Int32.Parse(szSize);
                    }
                    catch (Exception)
                    {
                    }
                }

                start = ByteCursor.km(fetch, "FLAGS ");
                if (start != null)
                {
                    start += "FLAGS ".Length;
                    ByteCursor end = start.ju(')');
                    if (end != null)
                    {
                        // The flag text up to the first closing parenthesis is taken from the
                        // line, stripped of parentheses and rewrapped in one pair. In the example
                        // above, "(\SEEN" becomes "(\SEEN)".
                        string szFlags = line.Substring(start.cks, end - start).Trim("()".ToCharArray());
                        info.ImapFlags = String.Format("({0})", szFlags);
                    }
                }

                // Read and Deleted are set by searching the upper-cased stored flags for \SEEN and
                // \DELETED, so the match ignores case.
                string szUpperFlags = info.ImapFlags.ToUpper();
                if (szUpperFlags.IndexOf("\\SEEN") != -1)
                {
                    info.Read = true;
                }

                if (szUpperFlags.IndexOf("\\DELETED") != -1)
                {
                    info.Deleted = true;
                }

                // Index counts parsed FETCH lines from 1 in reply order; it is not taken from the
                // sequence number in the line.
                info.Index = index;
                index++;
                attachments.Add(info);
                cursor += line.Length;
            }

            authenticated = true;
        }
    }

}
