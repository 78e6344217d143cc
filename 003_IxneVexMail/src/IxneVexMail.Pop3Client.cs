/*
 * POP3 client operations: commands are trimmed, terminated with CRLF and written through the
 * connection object, and the reply is read back. GetFoldersAsync reports a single INBOX folder.
 * Folder listing, flags, categories, site and system-info requests throw instead of reaching the
 * server.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpyq : zwjmhpxt {
    // Send a command to the POP3 server and return the server response.
    public async Task<string> SendCommandAsync(string command)
    {
        zgxduyjo();
        await Task.Delay(0);
        // Surrounding whitespace is removed before the terminator is added, so " STAT " becomes
        // "STAT\r\n". The result is kept in zvgvqdng.
        zvgvqdng = string.Format("{0}\r\n", command.Trim());
        await zvgvqdnf.zaqhpipf(zvgvqdng);
        // The reply is read only after the write has completed.
        return await zvgvqdnf.zaqhpiph(true);
    }

    public async Task<bool> SetFlagsAsync() {
        await Task.Delay(0);
        // The error carries the POP3 "-ERR" status and a message shaped like a server's negative
        // reply.
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public async Task SetCategoriesAsync() {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public async Task<CategoryCollection> GetCategoriesAsync() {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    // ListFolders
    public async Task<Imap4Folder[]> ListFoldersAsync(string folderName) {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    // POP3 only has the INBOX folder.
    public async Task<Imap4Folder[]> GetFoldersAsync() {
        zgxduyjo();
        await Task.Delay(0);
        Imap4Folder folder = new Imap4Folder("INBOX");
        folder.zcxihlai = true;
        return new Imap4Folder[] { folder };
    }

    public async Task<string> ExecuteSiteCmdAsync(string command) {
        await Task.Delay(0);
        // This throws a plain System.Exception rather than MailServerException, so a handler that
        // catches only MailServerException will not catch it.
        throw new System.Exception("POP3 protocol doesn't support this method!");
    }

    // SYST
    // SYST command is not supported by POP3 protocol.
    public async Task<string> GetSystemInfoAsync() {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }
}
