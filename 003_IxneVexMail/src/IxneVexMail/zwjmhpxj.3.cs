/*
 * Issues IMAP commands to copy and delete messages, to create, delete and check folders, and to
 * send raw commands. Each method first calls zlajxwum, builds the command text, passes it to
 * zlajxwvj, then awaits zlajxwvl for the response lines. Copy and delete also await zlajxwur
 * before sending. Folder paths pass through zwjmhpxo.zdmejxbi before being quoted in a command.
 */
using System;
using System.Text;
using System.Threading.Tasks;
namespace IxneVexMail {
    internal partial class zwjmhpxj : zwjmhpxt {
        internal async Task CopyMailAsync(IxneVexMail.MailInfo mailInfo, IxneVexMail.Imap4Folder imap4Folder)
        {
            zlajxwum();
            await zlajxwur();
            // The message is addressed by its UIDL value through UID COPY rather than by sequence
            // number.
            string command = string.Format("UID COPY {0} \"{1}\"", mailInfo.UIDL, zwjmhpxo.zdmejxbi(imap4Folder.ServerPath));
            await zlajxwvj(command);
            await zlajxwvl();
        }
        internal async Task<IxneVexMail.Imap4Folder> CreateFolderAsync(IxneVexMail.Imap4Folder imap4Folder, string folderName)
        {
            zlajxwum();
            string folderPath = null;
            if (imap4Folder != null)
            {
                // A child path is the parent ServerPath, then the separator zkygkugv, then the
                // name passed through zdmejxbj.
                folderPath = string.Format("{0}{1}{2}", imap4Folder.ServerPath, zkygkugv, zwjmhpxo.zdmejxbj(folderName));
            }
            else
            {
                folderPath = zwjmhpxo.zdmejxbj(folderName);
            }
            string command = string.Format("CREATE \"{0}\"", zwjmhpxo.zdmejxbi(folderPath));
            await zlajxwvj(command);
            await zlajxwvl();
            // The folder object is built only after the response is read. It is added to the
            // parent's zcxihlae, while a top-level folder is returned unattached.
            Imap4Folder imap4Folder1 = new Imap4Folder(folderPath, zkygkugv);
            if (imap4Folder != null)
                imap4Folder.zcxihlae.Add(imap4Folder1);
            return imap4Folder1;
        }
        internal async Task DeleteMailAsync(IxneVexMail.MailInfo mailInfo)
        {
            zlajxwum();
            // The store is skipped for a message already marked deleted unless _IMAP4UIDOnly is
            // set.
            if (!mailInfo.Deleted || zkygkugs._IMAP4UIDOnly)
            {
                await zlajxwur();
                string command = string.Format("UID STORE {0} +FLAGS.SILENT (\\Deleted)", mailInfo.UIDL);
                await zlajxwvj(command);
                await zlajxwvl();
                // Local flags change only if every earlier await completed without throwing.
                mailInfo.Flags |= MailFlagsType.Deleted;
                mailInfo.Deleted = true;
                mailInfo.IMAP4MailFlags = zlajxwuk(mailInfo.IMAP4MailFlags, "\\Deleted", true);
            }
        }
        internal async Task DeleteFolderAsync(IxneVexMail.Imap4Folder imap4Folder)
        {
            zlajxwum();
            string command = string.Format("DELETE \"{0}\"", zwjmhpxo.zdmejxbi(imap4Folder.ServerPath));
            await zlajxwvj(command);
            await zlajxwvl();
        }
        internal async Task<string> SendRawCommandAsync(string command)
        {
            zlajxwum();
            await zlajxwvj(command.Trim());
            zwjmhpwc[] lines = await zlajxwvl();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                // Each response line is followed by CRLF, so the result ends with one.
                sb.Append(lines[i].ToString());
                sb.Append("\r\n");
            }
            return sb.ToString();
        }
        internal async Task<bool> FolderExistsAsync(IxneVexMail.Imap4Folder imap4Folder)
        {
            zlajxwum();
            string command = string.Format("LIST \"\" \"{0}\"", zwjmhpxo.zdmejxbi(imap4Folder.ServerPath));
            try
            {
                await zlajxwvj(command);
                zwjmhpwc[] lines = await zlajxwvl();
                for (int i = 0; i < lines.Length; i++)
                {
                    // A single untagged LIST line is enough for true. No such line, or any
                    // exception while sending or reading, gives false.
                    if (lines[i].ToString().TrimStart().StartsWith("* LIST", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
