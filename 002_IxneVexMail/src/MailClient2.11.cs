/*
 * Reads folder state and message lists from a mail server, covering IMAP4 and, for message counts,
 * a WebDAV SEARCH request. The IMAP4 methods share one pattern: build a tagged command from
 * GenSeqNum, store it in this.Command, Send it, then read with GetResponse up to that tag and
 * throw MailException unless the status starts with OK. IMAP4FetchMailInfosInternal first SELECTs
 * CurrentFolder, then either hands filtered requests to IMAP4GetMailInfosInternal, which goes
 * through SearchMailAsync, or issues FETCH itself and parses each untagged line into a MailInfo.
 * Both paths append results to this.Mails.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using System.Runtime.InteropServices.WindowsRuntime;

namespace IxneVexMail
{    
    internal sealed partial class MailClient2 : IMailClient
    {       
        /// <summary>
        /// Returns the DAV:visiblecount that the server reports for CurrentFolder, taken from the
        /// first multistatus response whose status text contains "200". If no response matches, it
        /// throws an Exception that carries the raw response body.
        /// </summary>
        private async Task<int> ExecuteSearchCommand()
        {
            ServerConfig oInternalParam = this.ServerInfo.Copy();
            string sServer = GetServer(oInternalParam);

            string sToken = "SEARCH";

            string sBody = "<?xml version=\"1.0\"?>" +
                      "<D:searchrequest xmlns:D=\"DAV:\">" +
                          "<D:sql>SELECT \"DAV:visiblecount\" FROM \"" + this.CurrentFolder + "\" " +
                          " GROUP BY \"DAV:isfolder\" </D:sql>" +
                      "</D:searchrequest>";

            await this.TraceCommandAsync(sBody);

            byte[] bytes = Encoding.UTF8.GetBytes(sBody);

            // The request is sent with the SEARCH method and the text/xml content type, using the
            // user and password from oInternalParam.
            string sResponse = await Post(sServer, sToken, "text/xml", oInternalParam.User, oInternalParam.Password, bytes, null);

            Windows.Data.Xml.Dom.XmlDocument doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(sResponse);

            // Maps prefixes to namespace URIs for the XPath queries; only the "a" prefix for DAV:
            // is used below.
            Windows.Foundation.Collections.PropertySet nsmgr = new Windows.Foundation.Collections.PropertySet();
            nsmgr.Add("a", "DAV:");
            nsmgr.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            nsmgr.Add("d", "urn:schemas:httpmail:");
            nsmgr.Add("e", "http://schemas.microsoft.com/mapi/proptag/");
            
            var response = doc.DocumentElement.SelectNodesNS("a:response", nsmgr);

            for (int i = 0; i < response.Count; i++)
            {
                Windows.Data.Xml.Dom.IXmlNode node = response[i];                

                var status = node.SelectSingleNodeNS("a:propstat/a:status", nsmgr);
                // Matches any status text containing 200, such as "HTTP/1.1 200 OK".
                if (status.InnerText.IndexOf("200") != -1)
                {                    
                    string val = node.SelectSingleNodeNS("a:propstat/a:prop/a:visiblecount", nsmgr).InnerText;
                    return int.Parse(val.ToString());
                }
            }

            throw new Exception(sResponse);
        }

        private async Task<int> IMAP4GetMessageCount()
        {
            // The tag is "A" plus the sequence number padded to four digits, so 7 gives "A0007";
            // GetResponse reads until it sees this tag.
            string sTag = string.Format("A{0}", this.GenSeqNum().ToString("d4"));

            // Add escape for '\' 
            string escapedPath = this.CurrentFolder;
            
            // In mbox mode backslashes are doubled inside the quoted name, so Inbox\Work is sent
            // as "Inbox\\Work"; otherwise the path is sent unchanged.
            if (IsMbox)
            {
                this.Command = string.Format("{0} SELECT \"{1}\"\r\n", sTag, escapedPath.Replace("\\", "\\\\"));
            }
            else
            {
                this.Command = string.Format("{0} SELECT \"{1}\"\r\n", sTag, escapedPath);
            }

            await this.Send(this.Command);

            CommandResponse resp = await this.GetResponse(sTag);
            if (String.Compare(resp.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", resp.Message);
            }

            // Trace for "* 23 EXISTS": the text before " EXISTS" ends with "* 23", the last space
            // comes just before "23", and that yields 23. If there is no EXISTS line, no space
            // before it, or the number cannot be parsed, the method returns 0.
            string sResult = resp.Message.ToUpper();
            int pos = sResult.IndexOf(" EXISTS");
            if (pos == -1)
            {
                return 0;
            }

            sResult = sResult.Substring(0, pos).Trim();
            pos = sResult.LastIndexOf(" ");
            if (pos == -1)
            {
                return 0;
            }

            sResult = sResult.Substring(pos).Trim();
            int count = 0;
            try
            {
                count = int.Parse(sResult);
            }
            catch (Exception)
            {
            }

            return count;
        }

        /// <summary>
        /// SELECTs the given folder and, if the response carries one, stores its UIDVALIDITY value
        /// on the folder. POP3, EWS and WebDAV are rejected before anything is sent.
        /// </summary>
        private async Task SelectFolderInternal(MailFolder folder)
        {
            if (this.ServerInfo.Protocol == ServerProtocol2.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (this.ServerInfo.Protocol == ServerProtocol2.ExchangeEWS
                || this.ServerInfo.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
            }

            string sTag = string.Format("A{0}", this.GenSeqNum().ToString("d4"));

            // Add escape for '\' 
            string escapedPath = folder.ServerPath;
            
            if (IsMbox)
            {
                this.Command = string.Format("{0} SELECT \"{1}\"\r\n", sTag, escapedPath.Replace("\\", "\\\\"));
            }
            else
            {
                this.Command = string.Format("{0} SELECT \"{1}\"\r\n", sTag, escapedPath);
            }

            await this.Send(this.Command);

            CommandResponse resp = await this.GetResponse(sTag);
            if (String.Compare(resp.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", resp.Message);
            }

            string sResult = resp.Message.ToUpper();
            int pos = sResult.IndexOf("UIDVALIDITY ");
            if (pos == -1)
            {
                return;
            }

            // For "[UIDVALIDITY 12345]" the value runs up to the first space, ']', ')', CR, LF or
            // tab, giving "12345". If no terminator follows, folder.UidValidity is left unchanged.
            sResult = sResult.Substring(pos + "UIDVALIDITY ".Length).Trim();
            pos = sResult.IndexOfAny(" ])\r\n\t".ToCharArray());
            if (pos == -1)
            {
                return;
            }

            sResult = sResult.Substring(0, pos);
            folder.UidValidity = sResult;
        }

        /// <summary>
        /// Clears Mails and refills it from SearchMailAsync. The criteria string always starts with
        /// "ALL" and then adds filters from FilterMessageManager.
        /// </summary>
        private async Task IMAP4GetMailInfosInternal()
        {
            this.Mails.Clear();

            string sTag = "ALL ";
            // A sequence range wins over a UID range when both flags are set.
            if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.SeqRange) == MailFetchFilter.SeqRange)
            {
                sTag += this.FilterMessageManager.SeqRange;
                sTag += " ";
            }
            else if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.UIDRange) == MailFetchFilter.UIDRange)
            {
                sTag += String.Format("UID {0} ", this.FilterMessageManager.UIDRange);
            }

            // NewOnly (UNSEEN) takes precedence over ReadOnly (SEEN).
            if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.NewOnly) == MailFetchFilter.NewOnly)
            {
                sTag += "UNSEEN ";
            }
            else if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.ReadOnly) == MailFetchFilter.ReadOnly)
            {
                sTag += "SEEN ";
            }

            if (this.FilterMessageManager.SenderContains.Length > 0)
            {
                // Backslashes are escaped before quotes so the added escapes are not doubled: a"b
                // becomes FROM "a\"b".
                sTag += String.Format("FROM \"{0}\" ", this.FilterMessageManager.SenderContains.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }

            if (this.FilterMessageManager.SubjectContains.Length > 0)
            {
                sTag += String.Format("SUBJECT \"{0}\" ", this.FilterMessageManager.SubjectContains.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }

            if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.DateRange) == MailFetchFilter.DateRange)
            {
                // SINCE or BEFORE is only added when that bound differs from DateTimeOffset's
                // minimum or maximum, so an open-ended range adds one term or none.
                if (this.FilterMessageManager.DateRange.SINCE > DateTimeOffset.MinValue)
                {
                    sTag += String.Format("SINCE {0} ", ParseDateToSearchString(this.FilterMessageManager.DateRange.SINCE));
                }

                if (this.FilterMessageManager.DateRange.BEFORE < DateTimeOffset.MaxValue)
                {
                    sTag += String.Format("BEFORE {0} ", ParseDateToSearchString(this.FilterMessageManager.DateRange.BEFORE));
                }
            }

            // With an empty character array, TrimEnd strips trailing whitespace, which removes the
            // final separator space. Example: NewOnly plus subject x gives ALL UNSEEN SUBJECT "x".
            sTag = sTag.TrimEnd(new char[]{});
            
            IList<MailInfo> mailList = await SearchMailAsync(sTag);

            foreach (MailInfo mail in mailList)
            {
                this.Mails.Add(mail);
            }
        }

        /// <summary>
        /// SELECTs CurrentFolder and loads Mails. An empty folder returns at once, and any
        /// search-type filter is delegated to IMAP4GetMailInfosInternal. Otherwise it FETCHes UID,
        /// size and flags for all messages, a sequence range or a UID range, and parses each
        /// returned line.
        /// </summary>
        private async Task IMAP4FetchMailInfosInternal()
        {
            string sTag = string.Format("A{0}", this.GenSeqNum().ToString("d4"));

            // Add escape for '\' 
            string escapedPath = this.CurrentFolder;
            
            if (IsMbox)
            {
                this.Command = string.Format("{0} SELECT \"{1}\"\r\n", sTag, escapedPath.Replace("\\", "\\\\"));
            }
            else
            {
                this.Command = string.Format("{0} SELECT \"{1}\"\r\n", sTag, escapedPath);
            }

            await this.Send(this.Command);

            CommandResponse resp = await this.GetResponse(sTag);
            if (String.Compare(resp.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", resp.Message);
            }

            // An empty mailbox is detected from the " 0 EXISTS" line; the list is marked loaded
            // without sending a FETCH.
            if (resp.Message.ToUpper().IndexOf(" 0 EXISTS\r\n") != -1)
            {
                this.IsMailListLoaded = true;
                return;
            }

            sTag = string.Format("A{0}", this.GenSeqNum().ToString("d4"));
            // The default fetch covers every message (1:*). FetchUidOnly reduces the request to
            // the UID alone, and the SeqRange or UIDRange branches below replace the whole
            // command.
            this.Command = string.Format("{0} FETCH 1:* (UID RFC822.SIZE FLAGS)\r\n", sTag);
            if (this.FetchUidOnly)
            {
                this.Command = string.Format("{0} FETCH 1:* (UID)\r\n", sTag);
            }

            // Subject, sender, read-state or date filters cannot be expressed in FETCH, so any of
            // them sends the request down the SEARCH path instead.
            bool useSearch = false;
            if (this.FilterMessageManager.SubjectContains.Length > 0)
            {
                useSearch = true;
            }
            else if (this.FilterMessageManager.SenderContains.Length > 0)
            {
                useSearch = true;
            }
            else if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.NewOnly) == MailFetchFilter.NewOnly)
            {
                useSearch = true;
            }
            else if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.ReadOnly) == MailFetchFilter.ReadOnly)
            {
                useSearch = true;
            }
            else if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.DateRange) == MailFetchFilter.DateRange)
            {
                useSearch = true;
            }

            if (useSearch)
            {
                await this.IMAP4GetMailInfosInternal();
                return;
            }

            if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.SeqRange) == MailFetchFilter.SeqRange)
            {
                this.Command = string.Format("{0} FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", sTag, this.FilterMessageManager.SeqRange);
                if (this.FetchUidOnly)
                {
                    this.Command = string.Format("{0} FETCH {1} (UID)\r\n", sTag, this.FilterMessageManager.SeqRange);
                }
            }
            else if ((this.FilterMessageManager.GetMailInfosOptions & MailFetchFilter.UIDRange) == MailFetchFilter.UIDRange)
            {
                this.Command = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", sTag, this.FilterMessageManager.UIDRange);
                if (this.FetchUidOnly)
                {
                    this.Command = string.Format("{0} UID FETCH {1} (UID)\r\n", sTag, this.FilterMessageManager.UIDRange);
                }
            }

            await this.Send(this.Command);

            resp = await this.GetResponse(sTag);
            if (String.Compare(resp.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", resp.Message);
            }

            MimeString position = (MimeString)resp.Message;
            string line = "";
            int index = 1;
            // Each pass reads the line at position. Lines without "FETCH " are skipped by moving
            // position past them, and the tagged completion line ends the loop.
            while (this.GetNextLine(position, ref line))
            {
                if (String.Compare(line, 0, sTag, 0, sTag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    break;
                }

                MimeString fetch = (MimeString)line.ToUpper();
                fetch = MimeString.Search(fetch, "FETCH ");
                if (fetch == null)
                {
                    position += line.Length;
                    continue;
                }

                // Moves past "FETCH " and any spaces, tabs or the opening '(' so the attribute
                // searches begin inside the item list.
                fetch += "FETCH ".Length;
                while (fetch.Current == ' ' || fetch.Current == '\t' || fetch.Current == '(')
                {
                    fetch++;
                }

                MailInfo info = new MailInfo();

                // Trace for "* 3 FETCH (UID 57 RFC822.SIZE 2048 FLAGS (\Seen))": UID reads up to
                // the next space, giving "57", and RFC822.SIZE gives 2048.
                MimeString value = MimeString.Search(fetch, "UID ");
                if (value != null)
                {
                    value += "UID ".Length;
                    MimeString end = value.FindAnyOf(" )");
                    string uid = (end == null) ? value.ToString() : value.Left(end - value);
                    uid = uid.Trim(" )\t".ToCharArray());
                    info.UIDL = uid;
                }

                value = MimeString.Search(fetch, "RFC822.SIZE ");
                if (value != null)
                {
                    value += "RFC822.SIZE ".Length;
                    MimeString end = value.FindAnyOf(" )");
                    string size = (end == null) ? value.ToString() : value.Left(end - value);
                    size = size.Trim(" )\t".ToCharArray());
                    // A size that cannot be parsed is ignored, and info.Size keeps its default.
                    try
                    {
                        info.Size = int.Parse(size);
                    }
                    catch (Exception)
                    {
                    }
                }

                value = MimeString.Search(fetch, "FLAGS ");
                if (value != null)
                {
                    value += "FLAGS ".Length;
                    // The flags are cut from the original line, not the upper-cased copy, so their
                    // case is kept. Text runs up to the first ')': "(\Seen" trimmed of parentheses
                    // becomes "\Seen" and is stored as "(\Seen)".
                    MimeString end = value.FindChar(')');
                    if (end != null)
                    {
                        string flags = line.Substring(value.Offset, end - value).Trim("()".ToCharArray());
                        info.ImapFlags = string.Format("({0})", flags);
                    }
                }

                // The Read and Deleted states come from a case-insensitive match on the \Seen and
                // \Deleted flags.
                string upperFlags = info.ImapFlags.ToUpper();
                if (upperFlags.IndexOf("\\SEEN") != -1)
                {
                    info.Read = true;
                }

                if (upperFlags.IndexOf("\\DELETED") != -1)
                {
                    info.Deleted = true;
                }

                // Index counts parsed FETCH lines starting from 1, not the sequence number the
                // server reports, so for a range such as 5:10 the first entry still gets index 1.
                info.Index = index;
                index++;
                this.Mails.Add(info);
                position += line.Length;
            }

            this.IsMailListLoaded = true;
        }
    }
}
