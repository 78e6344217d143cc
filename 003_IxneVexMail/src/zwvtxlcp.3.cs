internal partial class zwvtxlcp : zwvtxldz
{
    /// <summary>
    /// Awaits a zero delay, then calls zssvwaxc before zgsxtddl.zytylduh.
    /// </summary>
    public override async System.Threading.Tasks.Task zvfaymgg()
    {
        await System.Threading.Tasks.Task.Delay(0);
        zssvwaxc();
        zgsxtddl.zytylduh();
    }

    public async System.Threading.Tasks.Task zqnbtyxy(
      IxneVexMail.Imap4Folder destFolder,
      IxneVexMail.MailInfo info)
    {
        zncxqgvy();
        string destination = string.Format("{0}{1}", (object) destFolder.UID, (object) zncxqgvq());
        // Calls zncxqgvv with the message's UIDL, "COPY" and a null third argument, then passes
        // the destination (folder UID plus the zncxqgvq result) to zncxqgvw before awaiting
        // zgsxtddk.zuyfhmnw.
        zncxqgvv(info.UIDL, "COPY", (string) null);
        zncxqgvw(destination);
        await zgsxtddk.zuyfhmnw();
    }

    public async System.Threading.Tasks.Task zxfntvzg(
      IxneVexMail.Imap4Folder folder,
      string newName)
    {
        zncxqgvy();
        string path = folder.UID;
        // Example: UID "a/b/old/" is trimmed to "a/b/old", the last slash is at index 3, and the
        // prefix becomes "a/b/". With no slash, the whole trimmed UID is kept as the prefix.
        path = path.TrimEnd("/".ToCharArray());
        int index = path.LastIndexOf("/");
        if (index != -1)
            path = path.Substring(0, index + 1);
        string encodedName = zncxqgvu(System.Text.Encoding.UTF8.GetBytes(newName));
        path += string.Format("{0}/", (object) encodedName);
        zncxqgvv(folder.UID, "MOVE", "text/xml");
        zncxqgvw(path);
        await zgsxtddk.zuyfhmnw();
        // The folder's UID and name change only after the awaited call returns, so if it throws
        // the folder keeps its old values.
        folder.UID = path;
        folder.zpgkuwuz(newName);
    }

    public async System.Threading.Tasks.Task zvwjcjvs(
      IxneVexMail.Imap4Folder folder)
    {
        zncxqgvy();
        await System.Threading.Tasks.Task.Delay(0);
        // Stores the folder's UID and FullPath in fields and sends nothing.
        zgsxtddn = folder.UID;
        zgsxtddo = folder.FullPath;
    }

    public async System.Threading.Tasks.Task zlkzskqn(
      IxneVexMail.Imap4Folder folder,
      byte[] data)
    {
        await zssvwaza(folder, data);
    }

    public async System.Threading.Tasks.Task zqqoiwiv(
      IxneVexMail.MailInfo info,
      IxneVexMail.Imap4Folder destFolder)
    {
        zncxqgvy();
        // Works like the copy method but passes "MOVE", and calls zncxqgvv before building the
        // destination.
        zncxqgvv(info.UIDL, "MOVE", (string) null);
        string destination = string.Format("{0}{1}", (object) destFolder.UID, (object) zncxqgvq());
        zncxqgvw(destination);
        await zgsxtddk.zuyfhmnw();
    }

    public async System.Threading.Tasks.Task FirstNoOpAsync()
    {
        await System.Threading.Tasks.Task.Delay(0);
    }

    public async System.Threading.Tasks.Task SecondNoOpAsync()
    {
        await System.Threading.Tasks.Task.Delay(0);
    }

    public async System.Threading.Tasks.Task ThirdNoOpAsync()
    {
        await System.Threading.Tasks.Task.Delay(0);
    }
}
