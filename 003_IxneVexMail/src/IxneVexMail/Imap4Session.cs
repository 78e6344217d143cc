/*
 * Turns untagged IMAP FETCH replies into MailInfo objects and sends session commands such as
 * LOGOUT, NOOP, STORE, RENAME and SELECT. ReceiveMailInfoResult checks that a reply is a FETCH and
 * picks one of three parsers, each of which hands its fields to GetMailInfo to build the result.
 * The envelope parser rebuilds a header block from the IMAP envelope list, reading its address
 * lists through ParseEnvelopeAddress. The commands call CheckSession first and then
 * WaitVerifyResult, and local state (folder paths, Read flags, zvcswyvz) is updated only after
 * WaitVerifyResult returns.
 */
using System;
using System.Text;
using System.Net.Sockets;
using IxneVexMail.Imap;

namespace IxneVexMail
{
    /// <summary>
    /// This class implemented IMAP4 Session for ImapMail
    /// </summary>
    internal partial class Imap4Session : Imap4Command
    {
        /// <summary>
        /// Reads the envelope fields in the fixed IMAP order (date, subject, from, sender,
        /// reply-to, to, cc, bcc, in-reply-to, message-id) and writes them out as RFC 822 style
        /// header lines ending in a blank line. Fields that are empty or have no addresses are left
        /// out, so an envelope with only a date yields "Date: ...\r\n\r\n".
        /// </summary>
        private string ParseEnvelope(Reader reader)
        {
            string sSubject = null;
            string sInReplayTo = null;
            string sMessageID = null;
            string sReceivedDate = null;
            AddressCollection from = null;
            AddressCollection sender = null;
            AddressCollection replyTo = null;
            AddressCollection to = null;
            AddressCollection cc = null;
            AddressCollection bcc = null;

            // Moves the reader forward before the first field. The reads below depend on position
            // alone, so this step and their order must match the envelope layout.
            reader.NextNonEmptyToken();

            sReceivedDate = reader.ReadQString();
            sSubject = reader.ReadQString();
            from = ParseEnvelopeAddress(reader);

            sender = ParseEnvelopeAddress(reader);

            replyTo = ParseEnvelopeAddress(reader);

            to = ParseEnvelopeAddress(reader);
            cc = ParseEnvelopeAddress(reader);
            bcc = ParseEnvelopeAddress(reader);
            sInReplayTo = reader.ReadQString();
            sMessageID = reader.ReadQString();

            StringBuilder buffer = new StringBuilder();

            if (String.IsNullOrEmpty(sReceivedDate) == false)
                buffer.Append(String.Format("Date: {0}\r\n", sReceivedDate));

            if ((String.IsNullOrEmpty(sSubject) == false))
                buffer.Append(String.Format("Subject: {0}\r\n", HeaderParser.NormalizeToEncodeWord(sSubject, "utf-8", HeaderEncodingType.EncodingAuto)));

            if (from.Count > 0)
                buffer.Append(String.Format("From: {0}\r\n", from.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

            if (sender.Count > 0)
                buffer.Append(String.Format("Sender: {0}\r\n", sender.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

            if (replyTo.Count > 0)
                buffer.Append(String.Format("Reply-To: {0}\r\n", replyTo.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

            if (to.Count > 0)
                buffer.Append(String.Format("To: {0}\r\n", to.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

            if (cc.Count > 0)
                buffer.Append(String.Format("Cc: {0}\r\n", cc.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

            if (bcc.Count > 0)
                buffer.Append(String.Format("Bcc: {0}\r\n", bcc.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

            if ((String.IsNullOrEmpty(sInReplayTo) == false))
                buffer.Append(String.Format("In-Reply-To: {0}\r\n", sInReplayTo));

            if ((String.IsNullOrEmpty(sMessageID) == false))
                buffer.Append(String.Format("Message-ID: {0}\r\n", sMessageID));

            // The empty line closes the header block, as RFC 822 headers require.
            buffer.Append("\r\n");
            return buffer.ToString();
        }

        /// <summary>
        /// Reads one envelope address list, either NIL or a run of parenthesised (name, route,
        /// mailbox, host) groups, into an AddressCollection. NIL gives an empty collection, which
        /// lets ParseEnvelope test Count without a null check.
        /// </summary>
        private AddressCollection ParseEnvelopeAddress(Reader reader)
        {
            if (reader.PeekToken().Type == Imap4TokenType.Nil)
            {
                // NIL
                reader.ReadToken();
                return new AddressCollection();
            }

            AddressCollection list = new AddressCollection();

            while (reader.NextIsLeftParenthesis())
            {
                reader.NextNonEmptyToken();
                string sDisplayName = null, sUser = null, sHostName = null;

                sDisplayName = reader.ReadQString();

                // The second field is the route, which is read and discarded.
                reader.ReadQString();

                sUser = reader.ReadQString();

                sHostName = reader.ReadQString();

                // The group's closing token is consumed here, before the checks below, so the
                // continue that skips an entry still leaves the reader at the next group.
                reader.SkipToken();

                // Groups without a host are dropped, and so are groups with a host but no mailbox.
                // A group with display name D, mailbox U and host H becomes MailAddress(D, "U@H"),
                // or MailAddress("U@H") when D is empty.
                if (String.IsNullOrEmpty(sHostName) == false)
                {
                    if (String.IsNullOrEmpty(sUser))
                        continue;

                    if (String.IsNullOrEmpty(sDisplayName))
                    {
                        list.Add(new MailAddress(String.Format("{0}@{1}",
                            sUser, sHostName)));
                    }
                    else
                    {
                        list.Add(new MailAddress(sDisplayName,
                            String.Format("{0}@{1}",
                            sUser,
                            sHostName)));
                    }
                }
            }

            // Consumes the token that ends the whole list after the last group.
            reader.SkipToken();

            return list;
        }

        /// <summary>
        /// Reads key/value pairs until UID, RFC822.SIZE, FLAGS and ENVELOPE have all been seen, in
        /// any order. Any other key token is read and ignored, and the loop treats the token after
        /// it as the next key. nSize starts at -1 so that a real size of 0 still counts as seen.
        /// </summary>
        private MailInfo ParseFetchHeaderEnvelopeResult(Reader reader)
        {
            string sUIDL = null;
            int nSize = -1;
            string[] flags = null;
            string envelope = null;

            while ((sUIDL == null) || (nSize == -1) || (flags == null) || envelope == null)
            {
                Imap4Token t = reader.ReadToken();

                string sType = (string)t.Value;

                if (String.Compare(sType, "UID", true) == 0)
                {
                    sUIDL = (string)reader.ReadToken().Value;
                    continue;
                }
                else if (String.Compare(sType, "RFC822.SIZE", true) == 0)
                {
                    // Int32.Parse throws if the size token is not a decimal integer.
                    nSize = Int32.Parse((string)reader.ReadToken().Value);
                    continue;
                }
                else if (String.Compare(sType, "FLAGS", true) == 0)
                {
                    flags = reader.ReadAStringEx();
                    continue;
                }
                else if (String.Compare(sType, "ENVELOPE", true) == 0)
                {
                    envelope = ParseEnvelope(reader);
                    continue;
                }
            }

            return GetMailInfo(sUIDL, nSize, flags, envelope);
        }

        /// <summary>
        /// Scans tokens until the UID key and takes the token after it. Size is passed as 0 and
        /// flags and envelope as null, so the result has empty flag text, an empty envelope, and
        /// Read is never set from the server.
        /// </summary>
        private MailInfo ParseFetchUidResult(Reader reader)
        {
            string sUIDL = null;

            while (sUIDL == null)
            {
                if (String.Compare((string)reader.ReadToken().Value, "UID", true) == 0)
                {
                    sUIDL = (string)reader.ReadToken().Value;
                }
            }

            return GetMailInfo(sUIDL, 0, null, null);
        }

        /// <summary>
        /// Works like the envelope parser without ENVELOPE: it loops until UID, size and flags are
        /// all found and passes a null envelope to GetMailInfo.
        /// </summary>
        private MailInfo ParseFetchSizeFlagResult(Reader reader)
        {
            string sUIDL = null;
            int nSize = -1;
            string[] flags = null;
            string infoType;

            while ((sUIDL == null) || (nSize == -1) || (flags == null))
            {
                infoType = (string)reader.ReadToken().Value;

                if (String.Compare(infoType, "UID", true) == 0)
                {
                    sUIDL = (string)reader.ReadToken().Value;
                }
                else if (String.Compare(infoType, "RFC822.SIZE", true) == 0)
                {
                    nSize = Int32.Parse((string)reader.ReadToken().Value);
                }
                else if (String.Compare(infoType, "FLAGS", true) == 0)
                {
                    flags = reader.ReadAStringEx();
                }
            }

            return GetMailInfo(sUIDL, nSize, flags, null);
        }

        /// <summary>
        /// Expects a reply of the form "* n FETCH (...)". It skips the untagged marker, reads the
        /// number, and returns null when the next word is not FETCH (compared case-insensitively).
        /// </summary>
        private MailInfo ReceiveMailInfoResult(Imap4Reply reply, bool includeSizeAndFlag)
        {
            Reader reader = new Reader(reply);

            reader.SkipUntagged();
            reader.ReadToken();

            if (String.Compare(reader.ReadToken().Value.ToString(), "FETCH", true) != 0)
                return null;

            reader.NextNonEmptyToken();

            // includeSizeAndFlag chooses the parser that also reads ENVELOPE. Otherwise
            // zvcswyvt._IMAP4UIDOnly chooses between the UID-only parser and the size-and-flags
            // parser.
            if (includeSizeAndFlag)
                return ParseFetchHeaderEnvelopeResult(reader);

            if (zvcswyvt._IMAP4UIDOnly)
            {
                return ParseFetchUidResult(reader);
            }

            return ParseFetchSizeFlagResult(reader);
        }

        /// <summary>
        /// Copies the UID and size into a new MailInfo and maps the system flags case-insensitively
        /// into Flags. \Seen also sets Read, and \Deleted also sets Deleted. Every flag, including
        /// keywords it does not recognise, goes into IMAP4MailFlags separated by spaces. For
        /// example, {"\Seen", "$Label1"} gives Read true, Flags Seen and IMAP4MailFlags "\Seen
        /// $Label1". A null flags array gives empty text.
        /// </summary>
        private MailInfo GetMailInfo(string uidl, int size, string[] flags, string envelope)
        {
            MailInfo info = new MailInfo();
            info.UIDL = uidl;
            info.Size = size;

            StringBuilder buffer = new StringBuilder();
            int nFlag = 0;
            string sFlag = null;

            while (flags != null && nFlag < flags.Length)
            {
                sFlag = flags[nFlag];

                if (String.Compare(sFlag, @"\SEEN", true) == 0)
                {
                    info.Read = true;
                    info.Flags |= MailFlagsType.Seen;
                }
                else if (String.Compare(sFlag, @"\DELETED", true) == 0)
                {
                    info.Deleted = true;
                    info.Flags |= MailFlagsType.Deleted;
                }
                else if (String.Compare(sFlag, @"\ANSWERED", true) == 0)
                {
                    info.Flags |= MailFlagsType.Answered;
                }
                else if (String.Compare(sFlag, @"\DRAFT", true) == 0)
                {
                    info.Flags |= MailFlagsType.Draft;
                }
                else if (String.Compare(sFlag, @"\FLAGGED", true) == 0)
                {
                    info.Flags |= MailFlagsType.Flagged;
                }

                buffer.Append(sFlag);
                buffer.Append(" ");
                nFlag++;
            }

            info.IMAP4MailFlags = buffer.ToString().Trim();

            // A missing envelope becomes an empty string rather than null.
            info.Envelope = envelope != null ? envelope : "";

            return info;
        }

        /// <summary>
        /// Send Logout command to server, reset client status and terminate Imap4Session
        /// </summary>
        public void Logout()
        {
            CheckSession();

            SendCommand("LOGOUT");
            WaitVerifyResult();
            // zvcswyvt.OnQuit runs only after the LOGOUT reply has been verified.
            zvcswyvt.OnQuit();
        }

        /// <summary>
        /// Mark the specified mail as read or unread
        /// </summary>
        /// <param name="info">The mail information.</param>
        /// <param name="read">Bool value to set read or unread flag.</param>
        public void MarkMailInfoAsRead(MailInfo info, bool read)
        {
            CheckSession();

            // Sends nothing when the cached state already matches. The check is bypassed when
            // zvcswyvt._IMAP4UIDOnly is set, because in that mode the fetch parse passes no flags
            // and Read never reflects the server.
            if ((info.Read == read) && (this.zvcswyvt._IMAP4UIDOnly == false))
                return;

            // UID STORE acts on the selected mailbox, so the folder is selected first. For UIDL 42
            // and read true the command is "UID STORE 42 +FLAGS.SILENT (\Seen)". SILENT asks the
            // server not to echo the new flags.
            SwitchToFolder();
            string s = String.Format("UID STORE {0} {1}FLAGS.SILENT (\\Seen)",
                info.UIDL,
                (read ? "+" : "-"));

            SendCommand(s);
            WaitVerifyResult();
            // The cached Read, Flags and flag text are updated only after the server accepts the
            // STORE.
            info.Read = read;

            if (read == true)
            {
                info.Flags |= MailFlagsType.Seen;
                info.IMAP4MailFlags = RemoveIMAP4MailFlags(info.IMAP4MailFlags,
                    @"\Seen", true);
            }
            else
            {
                info.Flags &= ~MailFlagsType.Seen;
                info.IMAP4MailFlags = RemoveIMAP4MailFlags(info.IMAP4MailFlags,
                    @"\Seen", false);
            }
        }

        /// <summary>
        /// Trims spaces, tabs and parentheses from both ends, splits on single spaces, and drops
        /// every case-insensitive match of setFlag. It then appends setFlag if asked. "(\Seen
        /// \Flagged)" with \Seen gives "\Flagged \Seen" when appending and "\Flagged " when not.
        /// </summary>
        private static string RemoveIMAP4MailFlags(string flags, string setFlag, bool needAppendSetFlag)
        {
            StringBuilder buffer = new StringBuilder();
            // remove ( ) from begin and end
            string[] tmps = flags.Trim(new char[] { ' ', '(', ')', '\t' }).Split(new char[] { ' ' });
            int nFlag = 0;
            string sFlag = null;

            while (tmps != null && nFlag < tmps.Length)
            {
                sFlag = tmps[nFlag];

                if (String.Compare(sFlag, setFlag, true) == 0)
                {
                    nFlag++;
                    continue;
                }

                buffer.Append(sFlag);
                buffer.Append(" ");
                nFlag++;
            }

            if (needAppendSetFlag)
                buffer.Append(setFlag);

            return buffer.ToString();
        }

        /// <summary>
        /// Move mail to another folder
        /// </summary>
        /// <param name="info">The mail information.</param>
        /// <param name="destFolder">The folder to move mail</param>
        public void MoveMail(MailInfo info, Imap4Folder destFolder)
        {
            CheckSession();

            // The copy happens before the delete, so the message is in the destination folder
            // before it is deleted from the current one.
            CopyMail(info, destFolder);
            DeleteMail(info);
        }

        /// <summary>
        /// Send Noop command to IMAP server.
        /// </summary>
        public void Noop()
        {
            CheckSession();

            SendCommand("NOOP");
            WaitVerifyResult();
        }

        /// <summary>
        /// Quit the session, releasing the selected folder first
        /// </summary>
        public void Quit()
        {
            CheckSession();

            // zvcswyvz is set only after a successful SELECT in SwitchToFolder, so CloseFolder
            // runs only when a folder was selected.
            if (zvcswyvz)
                CloseFolder();

            Logout();
        }

        /// <summary>
        /// Rename folder to a new name
        /// </summary>
        /// <param name="folder">The Folder obj</param>
        /// <param name="newname">The New Folder name</param>
        public void RenameFolder(Imap4Folder folder, string newname)
        {
            CheckSession();

            string oldPath = folder.ServerPath;
            // Keeps the parent part of the path up to the last zvcswyvw and replaces only the last
            // segment with the new name in modified UTF-7, the form IMAP uses for mailbox names. A
            // path with no zvcswyvw is replaced entirely.
            int nPathIndex = oldPath.LastIndexOf(zvcswyvw);

            string newPath;
            if (nPathIndex != -1)
            {
                newPath = String.Format("{0}{1}{2}",
                    oldPath.Substring(0, nPathIndex),
                    zvcswyvw, Utility.EncodeModifiedUtf7String(newname));
            }
            else
            {
                newPath = Utility.EncodeModifiedUtf7String(newname);
            }

            string command;

            // Both paths pass through Utility.ParseStandardString before they are put inside the
            // quoted RENAME arguments.
            command = String.Format("RENAME \"{0}\" \"{1}\"",
                Utility.ParseStandardString(oldPath),
                Utility.ParseStandardString(newPath));
            SendCommand(command);
            WaitVerifyResult();
            // The folder object gets the plain new name, not the encoded path, and only after the
            // server accepts the rename.
            folder.UpdateServerPath(newname);
        }

        /// <summary>
        /// Clear the deleted flag of all mails in the current folder
        /// </summary>
        public void Undelete()
        {
            CheckSession();

            SwitchToFolder();
            // The sequence range 1:* covers every message in the selected mailbox, so this clears
            // \Deleted on all of them without asking for untagged replies.
            SendCommand("STORE 1:* -FLAGS.SILENT (\\Deleted)");
            WaitVerifyResult();
        }

        /// <summary>
        /// Change current folder to the specified folder.
        /// </summary>
        /// <param name="folder">The folder which to be selected</param>
        public void SwitchToFolder(Imap4Folder folder)
        {
            string cmd;

            CheckSession();
            // zvcswyvz is cleared before the SELECT and set again only after WaitVerifyResult
            // returns, so a SELECT that does not complete leaves it false and Quit will not try to
            // close a folder.
            zvcswyvz = false;

            cmd = String.Format("SELECT \"{0}\"", Utility.ParseStandardString(folder.ServerPath));

            this.SendCommand(cmd);
            WaitVerifyResult();
            m_sServerPath = folder.ServerPath;
            zvcswyvz = true;
        }
    }
}
