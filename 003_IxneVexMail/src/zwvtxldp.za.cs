/*
 * Sends IMAP commands on one connection: UID STORE to mark a message seen or unseen, APPEND to
 * upload raw message bytes, SELECT to open a folder, and UID COPY to copy a message by UID. Each
 * method sends its command through zbnibcfk and then reads the reply through zbnibcfm. APPEND also
 * reads a server line before it writes the message bytes. Every command passes the folder path
 * through zwvtxldu.zrnitpcq and wraps it in quotes.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxldp : zwvtxldz
{
        async Task zbnibbhh(MailInfo mail, bool read)
        {
            zbnibcen();
            // Skips the round trip when the cached Read state already matches the request, unless
            // _IMAP4UIDOnly is set, in which case the command is always sent.
            if (mail.Read == read && !this.zvcswyvt._IMAP4UIDOnly)
                return;

            await zbnibces().ConfigureAwait(false);

            // A leading + adds \Seen and a leading - removes it; FLAGS.SILENT asks the server not
            // to echo back the new flag list.
            string command = string.Format("UID STORE {0} {1}FLAGS.SILENT (\\Seen)",
                    mail.UIDL, (read ? "+" : "-"));

            zwvtxlci[] response = null;
            await zbnibcfk(command).ConfigureAwait(false);
            response = await zbnibcfm().ConfigureAwait(false);

            // Local state changes only after the reply has been read, so Read, Flags and the
            // IMAP4MailFlags text are updated together.
            mail.Read = read;
            if (read)
            {
                mail.Flags |= MailFlagsType.Seen;
                mail.IMAP4MailFlags = zbnibcel(mail.IMAP4MailFlags, "\\Seen", true);
            }
            else
            {
                mail.Flags &= ~MailFlagsType.Seen;
                mail.IMAP4MailFlags = zbnibcel(mail.IMAP4MailFlags, "\\Seen", false);
            }
        }
        /// <summary>
        /// The overloads chain down, passing null flags and DateTime.MinValue, and both of those
        /// values mean none.
        /// </summary>
        async Task zzofpobj(Imap4Folder folder, byte[] data)
        {
            await zssvwaza(folder, data, (string)null).ConfigureAwait(false);
        }
        async Task zssvwaza(Imap4Folder folder, byte[] data, string flags)
        {
            await zssvwaza(folder, data, flags, DateTime.MinValue).ConfigureAwait(false);
        }
        async Task zssvwaza(Imap4Folder folder, byte[] data, string flags, DateTime internalDate)
        {
            string flagList = flags;
            // Parentheses, spaces and tabs are trimmed from the ends because the command adds its
            // own parentheses, so "(\Seen \Flagged)" becomes "\Seen \Flagged". CR and LF are
            // removed so the flags cannot end the command line.
            if (string.IsNullOrEmpty(flagList))
                flagList = "";
            else
                flagList = flagList.Trim("() \t".ToCharArray()).Replace("\r", "").Replace("\n", "");

            string dateText = "";

            // The internal date is formatted only when flags are present, so a date passed without
            // flags is never sent.
            if (!string.IsNullOrEmpty(flagList))
            {
                if (internalDate != DateTime.MinValue)
                {
                    dateText = internalDate.ToString("dd-MMM-yyyy HH:mm:ss zzz", new CultureInfo("en-US").DateTimeFormat);
                    // IMAP writes the zone as +hhmm, so the colon is removed and +05:30 becomes
                    // +0530.
                    dateText = dateText.Remove(dateText.Length - 3, 1);
                }
            }

            if (string.IsNullOrEmpty(flagList))
            {
                // {n} announces a literal of n bytes, which is sent after the server's go-ahead.
                await zbnibcfk(string.Format("APPEND \"{0}\" {{{1}}}",
                    zwvtxldu.zrnitpcq(folder.ServerPath), data.Length)).ConfigureAwait(false);
            }
            else if (string.IsNullOrEmpty(dateText))
            {
                await zbnibcfk(string.Format("APPEND \"{0}\" ({1}) {{{2}}}",
                    zwvtxldu.zrnitpcq(folder.ServerPath), flagList, data.Length)).ConfigureAwait(false);
            }
            else
            {
                await zbnibcfk(string.Format("APPEND \"{0}\" ({1}) \"{2}\" {{{3}}}",
                    zwvtxldu.zrnitpcq(folder.ServerPath), flagList, dateText, data.Length)).ConfigureAwait(false);
            }

            // Read the ready message from IMAP server
            await zbnibcfn().ConfigureAwait(false);

            // Send message body
            await this.zvcswyvv.zsmepmem(data, 0, data.Length).ConfigureAwait(false);

            // \r\n
            await zbnibcfl("").ConfigureAwait(false);

            zwvtxlci[] response = await zbnibcfm().ConfigureAwait(false);
        }
        async Task zrbhiodv(Imap4Folder folder)
        {
            zbnibcen();
            // Cleared before the command and set true again only after the reply is read, at the
            // same time as zxbqnetz records the path.
            this.zvcswyvz = false;

            string command = string.Format("SELECT \"{0}\"", zwvtxldu.zrnitpcq(folder.ServerPath));

            zwvtxlci[] response = null;
            await zbnibcfk(command).ConfigureAwait(false);

            response = await zbnibcfm().ConfigureAwait(false);

            this.zxbqnetz = folder.ServerPath;
            this.zvcswyvz = true;
        }
        async Task zuyvxie(MailInfo mail, Imap4Folder folder)
        {
            zbnibcen();
            await zbnibces().ConfigureAwait(false);

            string command = string.Format("UID COPY {0} \"{1}\"", mail.UIDL, zwvtxldu.zrnitpcq(folder.ServerPath));

            zwvtxlci[] response = null;
            await zbnibcfk(command).ConfigureAwait(false);
            response = await zbnibcfm().ConfigureAwait(false);
        }
}
