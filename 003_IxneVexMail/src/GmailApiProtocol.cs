/*
 * Maps the mail-handler operations onto REST calls against a Gmail-style API over an
 * HttpTransport, addressing folders as labels by their UID and messages by their UIDL. Each
 * operation runs in two steps: a private helper builds the URL from BaseUrl, checks the connection
 * and issues SendRequest with the HTTP method and content type, and the public method then sends
 * any JSON body through the transport and reads the response. Connect must succeed before any
 * operation, and Close drops the transport and base URL. The mail count and Move work against the
 * label in currentLabelId rather than a folder argument.
 */
namespace IxneVexMail;
internal partial class GmailApiProtocol : IMailProtocolHandler
{
    private bool connected;
    private IxneVexMail.MailServer mailServer;
    private HttpTransport http;
    private IxneVexMail.MailClient mailClient;
    private IxneVexMail.Imap4Folder[] folders;
    /// <summary>
    /// Label id and folder path used by the count and move requests; both start at INBOX, and
    /// DefaultFolderName reports the path.
    /// </summary>
    private string currentLabelId = "INBOX";
    private string currentFolderPath = "INBOX";
    private string baseUrl;

    public bool IsConnected
    {
        get
        {
            return connected;
        }
        private set
        {
            connected = value;
        }
    }

    public string DefaultFolderName
    {
        get
        {
            return currentFolderPath;
        }
    }

    public GmailApiProtocol(IxneVexMail.MailClient client)
    {
        mailClient = client;
    }

    public void Close()
    {
        // State is reset before the transport is closed, so the handler reads as disconnected even
        // if http.Close throws; a null transport is skipped, which lets Connect call this on a
        // fresh instance.
        baseUrl = null;
        IsConnected = false;
        if (http != null)
            http.Close();
        http = null;
    }

    public void Connect(IxneVexMail.MailServer server)
    {
        // Any earlier connection is closed first. IsConnected turns true only if ProbeInbox returns
        // without throwing.
        Close();
        http = new HttpTransport(mailClient, server);
        mailServer = server;
        ProbeInbox();
        IsConnected = true;
        mailClient.RaiseConnected();
        mailClient.RaiseAuthorized();
    }

    public void Append(IxneVexMail.Imap4Folder folder, byte[] content)
    {
        // Both shorter overloads stamp the message with the local current time, and this one
        // passes empty flags, so the message gets only the folder label.
        Append(folder, content, string.Empty, System.DateTime.Now);
    }

    public void Append(IxneVexMail.Imap4Folder folder, byte[] content, string flags)
    {
        Append(folder, content, flags, System.DateTime.Now);
    }

    public void Append(IxneVexMail.Imap4Folder folder, byte[] content, string flags, System.DateTime internalDate)
    {
        // The builder has already issued the POST through SendRequest; SendData then carries the
        // message body, so these two steps must stay in this order.
        string action = BuildAppendRequest(folder, content, flags, internalDate);
        http.SendData(action);
        http.ReadResponse();
    }

    private string BuildAppendRequest(IxneVexMail.Imap4Folder folder, byte[] content, string flags, System.DateTime internalDate)
    {
        string apiUrl = string.Format("{0}messages?internalDateSource=receivedTime", BaseUrl);
        EnsureConnected();
        SendRequest(apiUrl, "POST", "application/json");
        // The flag test ignores case: flags \Unread on folder UID Label_5 give the labels
        // "Label_5", "UNREAD", while any other flags text leaves only "Label_5"; no other flag is
        // translated.
        bool unread = flags.ToUpper().IndexOf("\\UNREAD") != -1;
        string labels = unread ? string.Format("\"{0}\", \"UNREAD\"", folder.UID) : string.Format("\"{0}\"", folder.UID);
        return GmailRequestBody.BuildInsertMessage(content, labels);
    }

    public IxneVexMail.Imap4Folder CreateFolder(IxneVexMail.Imap4Folder parentFolder, string folderName)
    {
        string apiUrl = BuildCreateFolderRequest(parentFolder, folderName);
        http.SendCommand(apiUrl);
        // The response to the label POST is parsed into the folder object that is returned.
        return IxneVexMail.GmailApiResponse.ParseFolder(http.ReadResponse());
    }

    private string BuildCreateFolderRequest(IxneVexMail.Imap4Folder parentFolder, string folderName)
    {
        string apiUrl = string.Format("{0}labels", BaseUrl);
        EnsureConnected();
        SendRequest(apiUrl, "POST", "application/json");
        // A label name carries its full path: parent ServerPath Work and name Reports give
        // Work/Reports, and with no parent the name is used as given.
        string fullName = parentFolder == null ? folderName : string.Format("{0}/{1}", parentFolder.ServerPath, folderName);
        return GmailRequestBody.BuildCreateLabel(fullName);
    }

    public void DeleteFolder(IxneVexMail.Imap4Folder folder)
    {
        PrepareDeleteFolderRequest(folder);
        http.ReadResponse();
    }

    private void PrepareDeleteFolderRequest(IxneVexMail.Imap4Folder folder)
    {
        string apiUrl = string.Format("{0}labels/{1}", BaseUrl, folder.UID);
        EnsureConnected();
        SendRequest(apiUrl, "DELETE", null);
    }

    public bool ExamineFolder(IxneVexMail.Imap4Folder folder)
    {
        // Any exception, whether from the request or the response, is caught and reported as
        // false; currentLabelId is left unchanged.
        try
        {
            PrepareSelectFolderRequest(folder);
            http.ReadResponse();
            return true;
        }
        catch { }
        return false;
    }

    private void PrepareSelectFolderRequest(IxneVexMail.Imap4Folder folder)
    {
        string apiUrl = string.Format("{0}labels/{1}", BaseUrl, folder.UID);
        EnsureConnected();
        SendRequest(apiUrl, "GET", null);
    }

    public void RenameFolder(IxneVexMail.Imap4Folder folder, string newName)
    {
        string apiUrl = BuildRenameFolderRequest(folder, newName);
        http.SendCommand(apiUrl);
        http.ReadResponse();
        // The local folder is renamed only after the server response has been read, so if the send
        // or the read throws, the local name stays as it was.
        folder.Rename(newName);
    }

    private string BuildRenameFolderRequest(IxneVexMail.Imap4Folder folder, string newName)
    {
        string apiUrl = string.Format("{0}labels/{1}", BaseUrl, folder.UID);
        EnsureConnected();
        SendRequest(apiUrl, "PATCH", "application/json");
        // Only the last path segment is replaced: ServerPath Work/Old renamed to New gives index 4
        // and Work/New, while a path without a slash becomes just New.
        int index = folder.ServerPath.LastIndexOf('/');
        string fullName = index == -1 ? newName : string.Format("{0}/{1}", folder.ServerPath.Substring(0, index), newName);
        return GmailRequestBody.BuildRenameLabel(fullName);
    }

    public void Expunge()
    {
    }

    public int GetMailCount()
    {
        PrepareMailCountRequest();
        return IxneVexMail.GmailApiResponse.ParseGetMailCount(http.ReadResponse());
    }

    private void PrepareMailCountRequest()
    {
        // The count uses the label held in currentLabelId, which starts as INBOX, not a folder passed by
        // the caller.
        string apiUrl = string.Format("{0}labels/{1}", BaseUrl, currentLabelId);
        EnsureConnected();
        SendRequest(apiUrl, "GET", null);
    }

    public void Copy(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        string apiUrl = BuildCopyRequest(info, destFolder);
        http.SendCommand(apiUrl);
        http.ReadResponse();
    }

    private string BuildCopyRequest(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        string apiUrl = string.Format("{0}messages/{1}/modify", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(apiUrl, "POST", "application/json");
        // Copy only adds the destination label, so the message keeps every label it already had.
        return GmailRequestBody.BuildAddLabel(destFolder.UID);
    }

    public void Move(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        string apiUrl = BuildMoveRequest(info, destFolder);
        http.SendCommand(apiUrl);
        http.ReadResponse();
    }

    private string BuildMoveRequest(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        string apiUrl = string.Format("{0}messages/{1}/modify", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(apiUrl, "POST", "application/json");
        // Unlike copy, move passes the current label currentLabelId as well as the destination.
        return GmailRequestBody.BuildMoveLabel(currentLabelId, destFolder.UID);
    }

    public void MarkAsRead(IxneVexMail.MailInfo info, bool read)
    {
        // The stored Read value is refreshed from the server with a minimal fetch first. When it
        // already matches, no modify request is sent; otherwise the call takes two round trips.
        info.Read = IsMailRead(info);
        if (info.Read == read)
            return;
        string apiUrl = BuildReadFlagRequest(info, read);
        http.SendCommand(apiUrl);
        http.ReadResponse();
        // info.Read is updated only after the modify response has been read.
        info.Read = read;
    }

    private string BuildReadFlagRequest(IxneVexMail.MailInfo info, bool read)
    {
        string apiUrl = string.Format("{0}messages/{1}/modify", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(apiUrl, "POST", "application/json");
        return GmailRequestBody.BuildReadState(read);
    }

    private bool IsMailRead(IxneVexMail.MailInfo info)
    {
        PrepareMinimalMailRequest(info);
        return IxneVexMail.GmailApiResponse.ParseMailInfo(http.ReadResponse(), false).Read;
    }

    private void PrepareMinimalMailRequest(IxneVexMail.MailInfo info)
    {
        // The minimal format is enough here because only the read state is parsed from the reply
        // (ParseMailInfo with false).
        string apiUrl = string.Format("{0}messages/{1}?format=minimal", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(apiUrl, "GET", null);
    }

    public void Delete(IxneVexMail.MailInfo info)
    {
        PrepareDeleteMailRequest(info);
        http.ReadResponse();
    }

    private void PrepareDeleteMailRequest(IxneVexMail.MailInfo info)
    {
        // The message is removed with an HTTP DELETE on its id; no label change is sent.
        string apiUrl = string.Format("{0}messages/{1}", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(apiUrl, "DELETE", null);
    }

    public IxneVexMail.Mail GetMail(IxneVexMail.MailInfo info)
    {
        PrepareRawMailRequest(info);
        // The reply is read through ReadMailText and decoded by ParseGetMail into the message
        // source, which MailClient then parses. Size is then set to that decoded byte count,
        // replacing any earlier value.
        byte[] mailSource = IxneVexMail.GmailApiResponse.ParseGetMail(http.ReadMailText(info));
        IxneVexMail.Mail mail = mailClient.ParseMail(mailSource);
        info.Size = mailSource.Length;
        return mail;
    }

    private void PrepareRawMailRequest(IxneVexMail.MailInfo info)
    {
        // The raw format asks for the whole message, unlike the minimal request used only to read
        // flags.
        string apiUrl = string.Format("{0}messages/{1}?format=raw", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(apiUrl, "GET", null);
    }

    public byte[] GetMailHeader(IxneVexMail.MailInfo info)
    {
        PrepareMetadataRequest(info);
        // Headers are read through the same ReadMailText path as GetMail, but the bytes are
        // returned unparsed and info.Size is not touched.
        return IxneVexMail.GmailApiResponse.ParseGetMailHeader(http.ReadMailText(info));
    }
}
