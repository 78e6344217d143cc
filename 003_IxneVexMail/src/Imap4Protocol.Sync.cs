/*
 * Runs an IMAP4 client session over one connection: it connects in plain text, with implicit TLS
 * or with STARTTLS, authenticates, and then sends tagged commands for folders, message lists,
 * fetches, flag changes and IDLE waits. Each command goes out through SendCommand, which advances
 * the tag counter first, and ReadResponses then builds a reader with the current Tag, so every
 * ReadResponses must follow the command whose tag it should match. The session shares the
 * connection, the capability flags read after login, the hierarchy delimiter found by an empty
 * LIST, and whether the current folder is selected. Message commands call EnsureFolderSelected,
 * which sends SELECT only when needed. Connect must run first, and after Close every method that
 * calls EnsureConnected throws a SocketException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IxneVexMail;
using ResponseLine = IxneVexMail.ByteString;
using ResponseParser = IxneVexMail.ImapTokenizer;
using ResponseToken = IxneVexMail.ImapToken;
using TokenType = IxneVexMail.ImapTokenType;
using ResponseReader = IxneVexMail.ImapResponseReader;
using ProtocolConnection = TcpConnection;
using ConnectionFactory = IxneVexMail.ProxyConnector;
using FolderNameCodec = ImapUtf7;
using NtlmAuthenticator = SspiAuthenticator;

namespace IxneVexMail;

internal partial class Imap4Protocol : IMailProtocolHandler
{
    /// <summary>
    /// The owning client supplies the events raised here, the TLS settings, the _IMAP4UIDOnly mode
    /// and the parsing of fetched message bytes.
    /// </summary>
    private readonly MailClient client;
    /// <summary>
    /// Set by Connect; Open and the authentication methods read the TLS mode, port, auth type and
    /// credentials from it.
    /// </summary>
    private MailServer server;
    /// <summary>
    /// Null before Connect and after Close; EnsureConnected tests this field to decide whether a
    /// command may be sent.
    /// </summary>
    private ProtocolConnection connection;
    /// <summary>
    /// True after a SELECT in this session succeeded; SelectFolder clears it before sending, so a
    /// failed SELECT leaves it false and the next EnsureFolderSelected selects CurrentFolder again.
    /// </summary>
    private bool folderSelected;
    /// <summary>
    /// Backing field of IsConnected; Connect sets it only after Open has finished the greeting, TLS
    /// and authentication without throwing.
    /// </summary>
    private bool connected;
    /// <summary>
    /// Capability flags: ReadCapabilities resets all of them and sets each one from the CAPABILITY
    /// response; utf8Supported decides whether UID SEARCH adds CHARSET UTF-8.
    /// </summary>
    private bool utf8Supported;
    private bool imap4Rev2Supported;
    private bool xoauth2Supported;
    private bool ntlmSupported;
    private bool cramMd5Supported;
    /// <summary>
    /// Message count from the last EXISTS seen; StartIdle sets it as the baseline and CheckNewMail
    /// compares each new EXISTS value against it.
    /// </summary>
    private int mailCount;

    /// <summary>
    /// Has a private setter, and only SelectFolder assigns it here; GetMailCount and
    /// EnsureFolderSelected SELECT whatever name it holds.
    /// </summary>
    public string CurrentFolder
    {
        get { return currentFolder; }
        private set { currentFolder = value; }
    }

    public bool IsConnected
    {
        get { return connected; }
        private set { connected = value; }
    }

    /// <summary>
    /// Default hierarchy separator, kept when DetectDelimiter gets no LIST line or a NIL delimiter;
    /// CreateFolder, ParseFolder and RenameFolder build and split paths with it.
    /// </summary>
    private char delimiter = '/';
    /// <summary>
    /// Holds the last raw text written, including tag and CRLF.
    /// </summary>
    private string lastCommand = "";
    /// <summary>
    /// Folder used when a command needs a selection before SelectFolder has been called.
    /// </summary>
    private string currentFolder = "INBOX";
    /// <summary>
    /// Starts at 1, but NextTag runs before the first send, so the first command carries tag A002.
    /// </summary>
    private int tagNumber = 1;

    public Imap4Protocol(MailClient client)
    {
        this.client = client;
    }

    private string Tag
    {
        // Pads the counter to three digits, so 7 gives "A007" and 999 gives "A999".
        get { return string.Format("A{0:000}", tagNumber); }
    }

    private void NextTag()
    {
        // Cycles through 1 to 999: at 999 the test 999 > 998 holds and the counter goes back to 1,
        // so tags never exceed three digits.
        tagNumber = tagNumber > 998 ? 1 : tagNumber + 1;
    }

    private void SendCommand(string command)
    {
        // The counter moves before the line is built, so Tag read afterwards by ReadResponses or
        // CheckStatus equals the tag just sent.
        NextTag();
        lastCommand = string.Format("{0} {1}\r\n", Tag, command);
        connection.Write(lastCommand);
    }

    private void SendLine(string line)
    {
        // Sends untagged data such as SASL responses, the CRLF after a literal, or DONE; the tag
        // is not advanced, so the following ReadResponses still waits for the command that is in
        // progress.
        lastCommand = string.Format("{0}\r\n", line);
        connection.Write(lastCommand);
    }

    /// <summary>
    /// Resets all capability flags before asking, so a reconnect does not keep values from an
    /// earlier server. Every response line is split on single spaces and each item is compared
    /// case-insensitively; the UTF8= test only compares the first five characters, so an item such
    /// as "UTF8=ACCEPT" sets utf8Supported.
    /// </summary>
    private void ReadCapabilities()
    {
        utf8Supported = false;
        imap4Rev2Supported = false;
        xoauth2Supported = false;
        ntlmSupported = false;
        cramMd5Supported = false;
        SendCommand("CAPABILITY");
        ResponseLine[] lines = ReadResponses();
        for (int i = 0; i < lines.Length; i++)
        {
            string[] items = lines[i].ToString().Trim().Split(" ".ToCharArray());
            for (int j = 0; j < items.Length; j++)
            {
                string item = items[j];
                if (string.Compare(item, "IMAP4rev2", true) == 0)
                {
                    imap4Rev2Supported = true;
                }
                else if (string.Compare(item, "AUTH=XOAUTH2", true) == 0)
                {
                    xoauth2Supported = true;
                }
                else if (string.Compare(item, "AUTH=NTLM", true) == 0)
                {
                    ntlmSupported = true;
                }
                else if (string.Compare(item, "AUTH=CRAM-MD5", true) == 0)
                {
                    cramMd5Supported = true;
                }
                else if (string.Compare(item, 0, "UTF8=", 0, "UTF8=".Length, true) == 0)
                {
                    utf8Supported = true;
                }
            }
        }
    }

    private ResponseLine[] ReadResponses()
    {
        // The reader is bound to the current Tag, which is why this must follow the matching
        // SendCommand with no other tagged command in between.
        ResponseReader reader = new ResponseReader(connection, Tag);
        return reader.ReadResponseLines();
    }

    /// <summary>
    /// Returns the whole continuation line including its leading '+', which callers strip with
    /// Substring(1). Any other line is read as a tagged reply: the first atom is the tag and the
    /// second the status, so "A005 NO ..." throws a MailServerException carrying "NO"; if either
    /// token is not an atom, the status "BAD" is used instead.
    /// </summary>
    private string ReadContinuation()
    {
        string line = connection.ReadLineBin(2048).ToString();
        if (line[0] != '+')
        {
            ResponseParser parser = new ResponseParser((ResponseLine)line);
            if (parser.NextToken().Type != TokenType.Atom)
            {
                throw new MailServerException("BAD", line);
            }
            ResponseToken status = parser.NextToken();
            if (status.Type != TokenType.Atom)
            {
                throw new MailServerException("BAD", line);
            }
            throw new MailServerException((string)status.Value, line);
        }
        return line;
    }

    /// <summary>
    /// A null flag string means no flag list is sent.
    /// </summary>
    public void Append(Imap4Folder folder, byte[] data)
    {
        Append(folder, data, (string)null);
    }

    /// <summary>
    /// DateTime.MinValue means no internal date is sent.
    /// </summary>
    public void Append(Imap4Folder folder, byte[] data, string flags)
    {
        Append(folder, data, flags, DateTime.MinValue);
    }

    /// <summary>
    /// Sends APPEND with the literal size, waits for the server's '+', writes the raw message
    /// bytes, ends the command line with CRLF and then reads the tagged result.
    /// </summary>
    public void Append(Imap4Folder folder, byte[] data, string flags, DateTime internalDate)
    {
        // Parentheses, spaces and tabs are trimmed from both ends, so "(\Seen)" and "\Seen" both
        // become "\Seen"; the format strings below add the parentheses back.
        string flagList = string.IsNullOrEmpty(flags) ? "" : flags.Trim("() \t".ToCharArray());
        string date = "";
        if (internalDate != DateTime.MinValue)
        {
            // The "zzz" specifier yields an offset such as "+01:00"; removing the character three
            // places from the end drops its colon, giving "+0100", the zone form that IMAP
            // date-time uses. The en-US culture keeps the month abbreviation in English.
            date = internalDate.ToString("dd-MMM-yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
            date = date.Remove(date.Length - 3, 1);
        }

        string path = FolderNameCodec.QuoteEscape(folder.ServerPath);
        // One of four forms is chosen by which optional parts are present; each ends with the
        // literal length in braces, so a 2048-byte message ends with "{2048}".
        if (string.IsNullOrEmpty(flagList) && string.IsNullOrEmpty(date))
        {
            SendCommand(string.Format("APPEND \"{0}\" {{{1}}}", path, data.Length));
        }
        else if (string.IsNullOrEmpty(flagList))
        {
            SendCommand(string.Format("APPEND \"{0}\" \"{1}\" {{{2}}}", path, date, data.Length));
        }
        else if (string.IsNullOrEmpty(date))
        {
            SendCommand(string.Format("APPEND \"{0}\" ({1}) {{{2}}}", path, flagList, data.Length));
        }
        else
        {
            SendCommand(string.Format("APPEND \"{0}\" ({1}) \"{2}\" {{{3}}}", path, flagList, date, data.Length));
        }

        // The message bytes go out only after the server accepts the literal with '+'; a NO or BAD
        // here throws before any data is written.
        ReadContinuation();
        connection.SendData(data, 0, data.Length);
        // An empty line sends only CRLF, ending the APPEND command line after the literal.
        SendLine("");
        ReadResponses();
    }

    /// <summary>
    /// Can be called more than once: a second call finds the connection already null and only
    /// clears IsConnected.
    /// </summary>
    public void Close()
    {
        if (connection != null)
        {
            connection.Close();
            connection = null;
        }
        IsConnected = false;
    }

    /// <summary>
    /// Steps run in this order: any previous session is closed, a new connection is opened through
    /// ConnectionFactory, Open reads the greeting and handles TLS and login, and only then are
    /// capabilities and the delimiter read, so both come from the authenticated session.
    /// </summary>
    public void Connect(MailServer server)
    {
        Close();
        this.server = server;
        connection = ConnectionFactory.OpenConnection(client, server);
        client.RaiseConnected();
        Open();
        IsConnected = true;
        ReadCapabilities();
        DetectDelimiter();
    }

    /// <summary>
    /// Chooses the TLS path. With TLS off the greeting is read in plain text; with ConnectSSL, or
    /// ConnectSSLAuto on a port other than 143 (for example 993), TLS is negotiated before the
    /// greeting; every other case, including ConnectSSLAuto on port 143, reads the greeting in
    /// plain text and then uses STARTTLS.
    /// </summary>
    private void Open()
    {
        if (!server.SSLConnection)
        {
            ReadWelcome();
            Authenticate();
            return;
        }

        if (server.SSLType == SSLConnectType.ConnectSSL
            || (server.SSLType == SSLConnectType.ConnectSSLAuto && server.Port != 143))
        {
            ConnectSsl();
            Authenticate();
            return;
        }

        UpgradeWithStartTls();
        Authenticate();
    }

    /// <summary>
    /// Raises the Securing event and then upgrades the existing connection with the client's native
    /// SSL mode and enabled protocol set, passed as an int.
    /// </summary>
    private void StartTls()
    {
        client.RaiseSecuring();
        connection.UpgradeToSSL(client.NativeSSLMode, (int)client.EnabledSslProtocols);
    }

    private void UpgradeWithStartTls()
    {
        // The greeting has to be consumed first, and the tagged reply to STARTTLS is read in plain
        // text before the handshake begins.
        ReadGreeting();
        SendCommand("STARTTLS");
        ReadResponses();
        StartTls();
    }

    private void ConnectSsl()
    {
        // Implicit TLS: the handshake comes first, so the greeting is read over the encrypted
        // stream.
        StartTls();
        ReadWelcome();
    }

    private void ReadWelcome()
    {
        ReadGreeting();
    }

    /// <summary>
    /// Picks the login method from the server's AuthType; every type not listed, including the
    /// default, uses LOGIN. RaiseAuthorized is reached only when the chosen method returns without
    /// throwing.
    /// </summary>
    private void Authenticate()
    {
        switch (server.AuthType)
        {
            case ServerAuthType.AuthCRAM5:
                AuthenticateCramMd5();
                break;
            case ServerAuthType.AuthNTLM:
                AuthenticateNtlm();
                break;
            case ServerAuthType.AuthXOAUTH2:
                AuthenticateXOAuth2();
                break;
            default:
                Login();
                break;
        }
        client.RaiseAuthorized();
    }

    private void AuthenticateCramMd5()
    {
        string command = "AUTHENTICATE CRAM-MD5";
        SendCommand(command);
        // The challenge follows "+ " in the continuation; Substring(1) drops the '+' and Trim
        // drops the space before Base64 decoding.
        byte[] challenge = Convert.FromBase64String(ReadContinuation().Substring(1).Trim());
        // The HMAC-MD5 digest of the challenge is keyed with the password bytes taken through
        // Encoding.Default, so a non-ASCII password depends on that encoding.
        string digest = MD5.ComputeHMACMD5String(Encoding.Default.GetBytes(server.Password), challenge);
        string response = string.Format("{0} {1}", server.User, digest);
        byte[] data = Encoding.Default.GetBytes(response);
        // The reply is "user digest" with one space between, sent Base64 encoded as a bare line.
        SendLine(Convert.ToBase64String(data));
        ReadResponses();
    }

    /// <summary>
    /// Three steps: the first continuation is read and ignored, the first token is sent with no
    /// input, then the server's Base64 challenge in the second continuation produces the final
    /// token, and the tagged result closes the exchange.
    /// </summary>
    private void AuthenticateNtlm()
    {
        SendCommand("AUTHENTICATE NTLM");
        ReadContinuation();
        NtlmAuthenticator authenticator = new NtlmAuthenticator();
        authenticator.Initialize("NTLM", server.User, server.Password);
        byte[] token = authenticator.GetNextToken(null);
        SendLine(Convert.ToBase64String(token));
        byte[] challenge = Convert.FromBase64String(ReadContinuation().Substring(1).Trim());
        token = authenticator.GetNextToken(challenge);
        SendLine(Convert.ToBase64String(token));
        ReadResponses();
    }

    private void AuthenticateXOAuth2()
    {
        string auth = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", server.User, server.Password);
        byte[] data = Encoding.UTF8.GetBytes(auth);
        SendCommand(string.Format("AUTHENTICATE XOAUTH2 {0}", Convert.ToBase64String(data)));
        ResponseLine line = connection.ReadLineBin(2048);
        // A continuation here carries the server's error details; an empty line ends the exchange
        // so the tagged result can follow and be checked.
        if (line[0] == '+')
        {
            SendLine("");
            ReadResponses();
            return;
        }
        // A line that is neither a continuation nor untagged is the tagged result itself, checked
        // against the current Tag.
        if (line[0] != '*')
        {
            ResponseReader.CheckStatus(line, Tag);
            return;
        }
        // An untagged line came first, so the rest is read up to the tagged result.
        ReadResponses();
    }

    private void Login()
    {
        // A non-empty password that does not start with a quote is escaped and quoted: ab"c
        // becomes "ab\"c" with backslashes doubled the same way. A password that starts with '"'
        // is sent exactly as given, so a caller may supply it already quoted; the user name is
        // never quoted.
        string command = server.Password.Length > 0 && server.Password[0] != '"'
            ? string.Format("LOGIN {0} \"{1}\"", server.User, server.Password.Replace("\\", "\\\\").Replace("\"", "\\\""))
            : string.Format("LOGIN {0} {1}", server.User, server.Password);
        SendCommand(command);
        ReadResponses();
    }

    /// <summary>
    /// Only a line starting with "* OK", in any letter case, is accepted; "* PREAUTH", "* BYE" or
    /// anything else throws a MailServerException with status "BAD" and the full line.
    /// </summary>
    private void ReadGreeting()
    {
        string line = connection.ReadLineBin(2048).ToString();
        if (line[0] == '*' && string.Compare(line, 0, "* OK", 0, "* OK".Length, true) == 0)
        {
            return;
        }
        throw new MailServerException("BAD", line);
    }

    private void DetectDelimiter()
    {
        // LIST with an empty reference and empty name returns the hierarchy delimiter without
        // listing folders.
        SendCommand("LIST \"\" \"\"");
        ResponseLine[] lines = ReadResponses();
        if (lines.Length == 0)
        {
            return;
        }
        // The tokens read in order are '*', the "LIST" atom, the attribute list and then the
        // delimiter.
        ResponseParser parser = new ResponseParser(lines[0]);
        parser.ExpectAsterisk();
        parser.ReadAtomStringOrNil();
        parser.ReadFlagList();
        ImapToken token = parser.ReadAtomStringOrNil();
        string value = (string)token.Value;
        // NIL (a flat name space) gives no delimiter, so the default stays.
        if (token.Type != ImapTokenType.Nil && value.Length > 0)
        {
            delimiter = value[0];
        }
    }

    /// <summary>
    /// UID COPY addresses the message by info.UIDL in the currently selected folder, which is
    /// selected first if needed.
    /// </summary>
    public void Copy(MailInfo info, Imap4Folder folder)
    {
        EnsureConnected();
        EnsureFolderSelected();
        string command = string.Format("UID COPY {0} \"{1}\"", info.UIDL, FolderNameCodec.QuoteEscape(folder.ServerPath));
        SendCommand(command);
        ReadResponses();
    }

    public Imap4Folder CreateFolder(Imap4Folder parent, string name)
    {
        EnsureConnected();
        // The new name is encoded and joined to the parent's server path with the delimiter, so
        // parent "Work", delimiter '/' and name "Q1" give "Work/Q1"; with no parent the encoded
        // name alone is used.
        string path = parent != null
            ? string.Format("{0}{1}{2}", parent.ServerPath, delimiter, FolderNameCodec.EncodeFolderName(name))
            : FolderNameCodec.EncodeFolderName(name);
        string command = string.Format("CREATE \"{0}\"", FolderNameCodec.QuoteEscape(path));
        SendCommand(command);
        ReadResponses();
        // The local folder is built only after CREATE succeeds; its FullPath and Name are decoded
        // for display, while ServerPath stays encoded.
        Imap4Folder folder = new Imap4Folder(path, delimiter);
        folder.FullPath = FolderNameCodec.DecodeFolderName(folder.ServerPath);
        folder.Name = FolderNameCodec.DecodeFolderName(folder.Name);
        if (parent != null)
        {
            // Only a given parent gets the new folder added; top-level folders are returned and
            // not linked anywhere.
            parent.SubFolderList.Add(folder);
        }
        return folder;
    }

    public void Delete(MailInfo info)
    {
        EnsureConnected();
        // In UID-only mode the infos are built without flags, so info.Deleted does not reflect the
        // server and the STORE is always sent.
        if (info.Deleted && !client._IMAP4UIDOnly)
        {
            return;
        }
        EnsureFolderSelected();
        // Only marks the message with \Deleted; it stays in the folder until Expunge runs.
        string command = string.Format("UID STORE {0} +FLAGS.SILENT (\\Deleted)", info.UIDL);
        SendCommand(command);
        ReadResponses();
        // Local state changes only after the server accepted the STORE, since ReadResponses throws
        // on failure.
        info.Deleted = true;
        info.Flags |= MailFlagsType.Deleted;
        info.IMAP4MailFlags = ChangeFlag(info.IMAP4MailFlags, "\\Deleted", true);
    }

    public void Undelete(MailInfo info)
    {
        EnsureConnected();
        // Same shortcut as Delete: skipped when the message is not marked deleted, except in
        // UID-only mode where the local flag cannot be relied on.
        if (!info.Deleted && !client._IMAP4UIDOnly)
        {
            return;
        }
        EnsureFolderSelected();
        string command = string.Format("UID STORE {0} -FLAGS.SILENT (\\Deleted)", info.UIDL);
        SendCommand(command);
        ReadResponses();
        info.Deleted = false;
        info.Flags &= ~MailFlagsType.Deleted;
        info.IMAP4MailFlags = ChangeFlag(info.IMAP4MailFlags, "\\Deleted", false);
    }

    public void DeleteFolder(Imap4Folder folder)
    {
        EnsureConnected();
        // Only the server folder is deleted; Imap4Folder objects and their parent's SubFolderList
        // are left as they are.
        string command = string.Format("DELETE \"{0}\"", FolderNameCodec.QuoteEscape(folder.ServerPath));
        SendCommand(command);
        ReadResponses();
    }

    public bool ExamineFolder(Imap4Folder folder)
    {
        bool exists;
        // EnsureConnected sits outside the try, so a closed session still throws; any failure of
        // the LIST command itself gives false.
        EnsureConnected();
        string command = string.Format("LIST \"\" \"{0}\"", FolderNameCodec.QuoteEscape(folder.ServerPath));
        try
        {
            SendCommand(command);
            // The folder counts as existing when at least one response line comes back for the
            // LIST.
            exists = ReadResponses().Length > 0;
        }
        catch
        {
            exists = false;
        }
        return exists;
    }

    public void Expunge()
    {
        EnsureConnected();
        EnsureFolderSelected();
        // Permanently removes the messages marked \Deleted in the selected folder.
        SendCommand("EXPUNGE");
        ReadResponses();
    }

    public CategoryCollection GetMailCategories(MailInfo info)
    {
        // Always throws; message categories are not handled over IMAP here.
        throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
    }

    public Imap4Folder[] GetSubscribedFolders()
    {
        // Always throws, whatever the session state.
        throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
    }

    /// <summary>
    /// A server that rejects LSUB throws MailServerException, which is turned into an empty list so
    /// GetFolders still returns the folders; other exceptions propagate.
    /// </summary>
    private ResponseLine[] ListSubscribed()
    {
        try
        {
            SendCommand("LSUB \"\" \"*\"");
            return ReadResponses();
        }
        catch (MailServerException)
        {
            return new ResponseLine[0];
        }
    }

    public Imap4Folder[] GetFolders()
    {
        EnsureConnected();
        // Keys are the raw server paths compared ordinally, so names that differ only in letter
        // case stay separate; a path listed twice keeps its first entry.
        Dictionary<string, Imap4Folder> folders = new Dictionary<string, Imap4Folder>(StringComparer.Ordinal);
        SendCommand("LIST \"\" \"*\"");
        ResponseLine[] lines = ReadResponses();
        for (int i = 0; i < lines.Length; i++)
        {
            Imap4Folder folder = ParseFolder(lines[i]);
            if (!folders.ContainsKey(folder.ServerPath))
            {
                folders.Add(folder.ServerPath, folder);
            }
        }

        // LSUB lines are matched to the listed folders by raw path; subscribed names that LIST did
        // not return are ignored.
        lines = ListSubscribed();
        for (int i = 0; i < lines.Length; i++)
        {
            string path = ParseFolderPath(lines[i]);
            if (folders.ContainsKey(path))
            {
                folders[path].Subscribed = true;
            }
        }

        // Builds the tree: folders with no ParentPath become roots, and a root whose path is
        // "Inbox" in any letter case gets IsInbox. A folder whose parent is listed is added to
        // that parent's SubFolderList, so "Work/Q1" goes under "Work"; a folder whose parent was
        // not listed appears nowhere in the result.
        List<Imap4Folder> roots = new List<Imap4Folder>();
        foreach (string key in folders.Keys)
        {
            Imap4Folder folder = folders[key];
            if (string.IsNullOrEmpty(folder.ParentPath))
            {
                if (string.Compare(folder.ServerPath, "Inbox", true) == 0)
                {
                    folder.IsInbox = true;
                }
                roots.Add(folder);
            }
            else if (folders.ContainsKey(folder.ParentPath))
            {
                folders[folder.ParentPath].SubFolderList.Add(folder);
            }
        }
        return roots.ToArray();
    }

    /// <summary>
    /// Reads a LIST line such as "* LIST (\HasNoChildren) "/" "Work/Q1"": it skips '*', the command
    /// atom and the delimiter, keeps the attribute list, and uses the last token as the encoded
    /// server path.
    /// </summary>
    private Imap4Folder ParseFolder(ResponseLine line)
    {
        ResponseParser parser = new ResponseParser(line);
        parser.ExpectAsterisk();
        parser.ReadAtomStringOrNil();
        string[] flags = parser.ReadFlagList();
        parser.ReadAtomStringOrNil();
        Imap4Folder folder = new Imap4Folder((string)parser.ReadAtomStringOrNil().Value, delimiter);
        folder.FullPath = FolderNameCodec.DecodeFolderName(folder.ServerPath);
        folder.Name = FolderNameCodec.DecodeFolderName(folder.Name);
        StringBuilder flagText = new StringBuilder();
        for (int i = 0; i < flags.Length; i++)
        {
            string flag = flags[i];
            // \Noselect and the child markers are mapped to properties, while every attribute,
            // known or not, is kept in IMAP4FolderFlags separated by single spaces.
            if (string.Compare(flag, "\\Noselect", true) == 0)
            {
                folder.NoSelect = true;
            }
            else if (string.Compare(flag, "\\HasChildren", true) == 0)
            {
                folder.HasChildren = true;
            }
            else if (string.Compare(flag, "\\HasNoChildren", true) == 0)
            {
                folder.HasChildren = false;
            }
            flagText.Append(flag);
            flagText.Append(" ");
        }
        folder.IMAP4FolderFlags = flagText.ToString().Trim();
        return folder;
    }

    /// <summary>
    /// Takes the same token positions as ParseFolder but returns the raw name, so it matches the
    /// dictionary keys in GetFolders.
    /// </summary>
    private string ParseFolderPath(ResponseLine line)
    {
        ResponseParser parser = new ResponseParser(line);
        parser.ExpectAsterisk();
        parser.ReadAtomStringOrNil();
        parser.ReadFlagList();
        parser.ReadAtomStringOrNil();
        return (string)parser.ReadAtomStringOrNil().Value;
    }

    public Mail GetMail(MailInfo info)
    {
        EnsureConnected();
        EnsureFolderSelected();
        // BODY.PEEK fetches the full message without setting \Seen on the server.
        SendCommand(string.Format("UID FETCH {0} (UID BODY.PEEK[])", info.UIDL));
        // The first reply line is read directly and parsed up to the '(' that opens the FETCH data
        // after '*', the sequence number and "FETCH".
        ResponseParser parser = new ResponseParser(connection.ReadLineBin(2048));
        parser.ExpectAsterisk();
        parser.ReadAtomStringOrNil();
        parser.ReadAtomStringOrNil();
        parser.ExpectOpenParen();
        ResponseToken token = new ResponseToken(TokenType.EndOfData, null);
        // Tokens are skipped until the literal that announces the body; when the line ends first,
        // the remaining reply is drained so the connection stays in step, and then an error is
        // thrown.
        while (token.Type != TokenType.Literal)
        {
            token = parser.NextToken();
            if (token.Type == TokenType.EndOfData)
            {
                ReadResponses();
                throw new MailServerException("BAD", "BAD unexpected FETCH response!");
            }
        }
        // The literal's value is its byte count, so "{1523}" yields a 1523-byte buffer.
        byte[] data = new byte[(int)token.Value];
        connection.ClearInputBuffer();
        // Reads exactly the literal's byte count and passes info along with the buffer; the
        // following ReadLineBin consumes the rest of the line after the literal before the tagged
        // result is read.
        connection.ReadWithBuffer(info, data, 0, data.Length);
        connection.ReadLineBin(2048);
        ReadResponses();
        Mail mail = client.ParseMail(data);
        // Size is set from the bytes actually received.
        info.Size = data.Length;
        return mail;
    }

    public int GetMailCount()
    {
        EnsureConnected();
        int count = 0;
        // Every call sends SELECT for CurrentFolder, so it also marks the folder selected and
        // refreshes the server's view.
        string command = string.Format("SELECT \"{0}\"", FolderNameCodec.QuoteEscape(CurrentFolder));
        SendCommand(command);
        ResponseLine[] lines = ReadResponses();
        folderSelected = true;
        for (int i = 0; i < lines.Length; i++)
        {
            // Finds the untagged EXISTS line: "* 42 EXISTS" is upper-cased, cut before " EXISTS"
            // to "* 42", and the text after the first space parses as 42. The first line that
            // parses is returned; when none does, the result is 0.
            string line = lines[i].ToString().ToUpper();
            int pos = line.IndexOf(" EXISTS");
            if (pos == -1)
            {
                continue;
            }
            line = line.Substring(0, pos).Trim();
            pos = line.IndexOf(' ');
            if (pos == -1)
            {
                continue;
            }
            line = line.Substring(pos + 1);
            if (int.TryParse(line, out count))
            {
                return count;
            }
        }
        return count;
    }

    public byte[] GetMailHeader(MailInfo info)
    {
        EnsureConnected();
        EnsureFolderSelected();
        // Same exchange as GetMail but only for the header section; the raw bytes are returned
        // without parsing and info.Size is not changed.
        SendCommand(string.Format("UID FETCH {0} (UID BODY.PEEK[HEADER])", info.UIDL));
        ResponseParser parser = new ResponseParser(connection.ReadLineBin(2048));
        parser.ExpectAsterisk();
        parser.ReadAtomStringOrNil();
        parser.ReadAtomStringOrNil();
        parser.ExpectOpenParen();
        ResponseToken token = new ResponseToken(TokenType.EndOfData, null);
        while (token.Type != TokenType.Literal)
        {
            token = parser.NextToken();
            if (token.Type == TokenType.EndOfData)
            {
                ReadResponses();
                throw new MailServerException("BAD", "BAD unexpected FETCH response!");
            }
        }
        byte[] data = new byte[(int)token.Value];
        connection.ClearInputBuffer();
        connection.Read(data, 0, data.Length, true);
        connection.ReadLineBin(2048);
        ReadResponses();
        return data;
    }

    private MailInfo[] SearchMailInfos(string criteria, bool withEnvelope)
    {
        EnsureConnected();
        List<string> uids = new List<string>();
        // CHARSET UTF-8 is added only when the server advertised a UTF8= capability; the criteria
        // text is inserted unchanged.
        string command = utf8Supported
            ? string.Format("UID SEARCH CHARSET UTF-8 {0}", criteria)
            : string.Format("UID SEARCH {0}", criteria);
        SendCommand(command);
        ResponseLine[] lines = ReadResponses();
        for (int i = 0; i < lines.Length; i++)
        {
            // Only untagged SEARCH lines are used; each atom after "SEARCH" is a UID because the
            // command was UID SEARCH, so "* SEARCH 4 9 12" adds three UIDs.
            ResponseParser parser = new ResponseParser(lines[i]);
            parser.ExpectAsterisk();
            if (string.Compare(parser.ReadAtomStringOrNil().Value.ToString(), "SEARCH", true) == 0)
            {
                while (true)
                {
                    ResponseToken token = parser.NextToken();
                    if (token.Type == TokenType.EndOfData)
                    {
                        break;
                    }
                    if (token.Type == TokenType.Atom)
                    {
                        uids.Add((string)token.Value);
                    }
                }
            }
        }
        // With no matching UIDs, FetchMailInfos sends nothing and returns an empty array.
        return FetchMailInfos(uids.ToArray(), withEnvelope);
    }

    private MailInfo[] FetchMailInfos(string[] uids, bool withEnvelope)
    {
        List<MailInfo> infos = new List<MailInfo>();
        // UID-only mode sends no FETCH: each info carries only its UID and a 1-based Index by
        // position in the search result.
        if (client._IMAP4UIDOnly)
        {
            for (int i = 0; i < uids.Length; i++)
            {
                MailInfo info = new MailInfo();
                info.UIDL = uids[i];
                info.Index = i + 1;
                infos.Add(info);
            }
            return infos.ToArray();
        }

        // UIDs are fetched in comma-joined batches of up to 1024 per command; 2500 UIDs take three
        // FETCH commands of 1024, 1024 and 452.
        int batchSize = 1024;
        int remaining = uids.Length;
        int index = 0;
        StringBuilder list = new StringBuilder();
        while (remaining > 0)
        {
            int count = remaining <= batchSize ? remaining : batchSize;
            for (int n = 0; n < count; n++)
            {
                list.Append(uids[index++]);
                list.Append(",");
            }
            remaining -= count;

            // The trim removes the comma left after the last UID in the batch.
            string range = list.ToString().Trim(" \t\r\n,".ToCharArray());
            if (withEnvelope)
            {
                SendCommand(string.Format("UID FETCH {0} (UID RFC822.SIZE FLAGS ENVELOPE)", range));
            }
            else
            {
                SendCommand(string.Format("UID FETCH {0} (UID RFC822.SIZE FLAGS)", range));
            }

            ResponseLine[] lines = ReadResponses();
            for (int o = 0; o < lines.Length; o++)
            {
                MailInfo info = ParseFetchResponse(lines[o], withEnvelope);
                if (info != null)
                {
                    // Index keeps counting across batches, so it runs 1..n over all infos
                    // returned, not per batch.
                    info.Index = infos.Count + 1;
                    infos.Add(info);
                }
            }
            // The builder is emptied so the next batch starts with no UIDs from the previous one.
            list.Remove(0, list.Length);
        }
        return infos.ToArray();
    }

    public MailInfo[] GetMailInfos(GetMailInfosParamType param)
    {
        return GetMailInfos(param, false);
    }

    private MailInfo[] GetMailInfos(GetMailInfosParamType param, bool withEnvelope)
    {
        EnsureConnected();
        List<MailInfo> infos = new List<MailInfo>();
        // GetMailCount sends SELECT, so the folder is selected before anything else; an empty
        // folder returns at once with no further commands.
        if (GetMailCount() == 0)
        {
            return infos.ToArray();
        }

        string criteria = param.BuildSearchCriteria();
        // When the parameters yield search criteria, the search path is taken and any sequence or
        // UID range is not used.
        if (!string.IsNullOrEmpty(criteria))
        {
            return SearchMailInfos(criteria, withEnvelope);
        }

        // The whole folder is fetched by default; a sequence range takes priority over a UID range
        // when both are set.
        string command = "FETCH 1:*";
        if (param.HasSeqRange)
        {
            command = string.Format("FETCH {0}", param.SeqRange);
        }
        else if (param.HasUIDRange)
        {
            command = string.Format("UID FETCH {0}", param.UIDRange);
        }

        // The envelope item list wins even in UID-only mode; UID-only mode otherwise asks for the
        // UID alone.
        if (withEnvelope)
        {
            command += " (UID RFC822.SIZE FLAGS ENVELOPE)";
        }
        else if (!client._IMAP4UIDOnly)
        {
            command += " (UID RFC822.SIZE FLAGS)";
        }
        else
        {
            command += " (UID)";
        }

        SendCommand(command);
        ResponseLine[] lines = ReadResponses();
        for (int i = 0; i < lines.Length; i++)
        {
            // Lines that are not FETCH replies give null and are skipped, and Index follows the
            // order of the replies, not the server's sequence numbers.
            MailInfo info = ParseFetchResponse(lines[i], withEnvelope);
            if (info != null)
            {
                info.Index = infos.Count + 1;
                infos.Add(info);
            }
        }
        return infos.ToArray();
    }

    /// <summary>
    /// Reads the IMAP ENVELOPE fields in their fixed order (date, subject, from, sender, reply-to,
    /// to, cc, bcc, in-reply-to, message-id) and writes them as header lines, leaving out empty
    /// ones. Subject and addresses are encoded with UTF-8, and the closing blank CRLF line makes
    /// the text a complete header block.
    /// </summary>
    private string BuildEnvelope(ResponseParser parser)
    {
        parser.ExpectOpenParen();
        string date = parser.ReadNString();
        string subject = parser.ReadNString();
        AddressCollection from = ParseAddresses(parser);
        AddressCollection sender = ParseAddresses(parser);
        AddressCollection replyTo = ParseAddresses(parser);
        AddressCollection to = ParseAddresses(parser);
        AddressCollection cc = ParseAddresses(parser);
        AddressCollection bcc = ParseAddresses(parser);
        string inReplyTo = parser.ReadNString();
        string messageId = parser.ReadNString();

        StringBuilder header = new StringBuilder();
        if (!string.IsNullOrEmpty(date))
        {
            header.Append(string.Format("Date: {0}\r\n", date));
        }
        if (!string.IsNullOrEmpty(subject))
        {
            header.Append(string.Format("Subject: {0}\r\n", LicenseChecker.EncodeHeaderString(subject, "utf-8", TransferEncoding.EncodingAuto)));
        }
        if (from.Count > 0)
        {
            header.Append(string.Format("From: {0}\r\n", from.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
        }
        if (sender.Count > 0)
        {
            header.Append(string.Format("Sender: {0}\r\n", sender.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
        }
        if (replyTo.Count > 0)
        {
            header.Append(string.Format("Reply-To: {0}\r\n", replyTo.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
        }
        if (to.Count > 0)
        {
            header.Append(string.Format("To: {0}\r\n", to.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
        }
        if (cc.Count > 0)
        {
            header.Append(string.Format("Cc: {0}\r\n", cc.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
        }
        if (bcc.Count > 0)
        {
            header.Append(string.Format("Bcc: {0}\r\n", bcc.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8")));
        }
        if (!string.IsNullOrEmpty(inReplyTo))
        {
            header.Append(string.Format("In-Reply-To: {0}\r\n", inReplyTo));
        }
        if (!string.IsNullOrEmpty(messageId))
        {
            header.Append(string.Format("Message-ID: {0}\r\n", messageId));
        }
        header.Append("\r\n");
        return header.ToString();
    }

    private AddressCollection ParseAddresses(ResponseParser parser)
    {
        // A NIL address list gives an empty collection; any other token read here is taken as the
        // opening parenthesis of the list.
        if (parser.NextToken().Type == TokenType.Nil)
        {
            return new AddressCollection();
        }

        AddressCollection addresses = new AddressCollection();
        // Each address is a parenthesized four-part entry: name, route, mailbox and host; the
        // route is read and discarded.
        while (parser.PeekOpenParen())
        {
            parser.ExpectOpenParen();
            string name = parser.ReadNString();
            parser.ReadNString();
            string mailbox = parser.ReadNString();
            string host = parser.ReadNString();
            parser.ExpectCloseParen();
            // Entries without both a mailbox and a host, such as group markers, are dropped;
            // mailbox "box" and host "host" form "box@host", with the name added when present.
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(mailbox))
            {
                if (string.IsNullOrEmpty(name))
                {
                    addresses.Add(new MailAddress(string.Format("{0}@{1}", mailbox, host)));
                }
                else
                {
                    addresses.Add(new MailAddress(name, string.Format("{0}@{1}", mailbox, host)));
                }
            }
        }
        parser.ExpectCloseParen();
        return addresses;
    }

    private MailInfo ParseMailInfoWithEnvelope(ResponseParser parser)
    {
        string[] flags = null;
        string uid = null;
        int size = -1;
        string envelope = null;
        // The FETCH items may arrive in any order; the loop reads item names until UID, size,
        // flags and envelope have all been seen, reading each value according to its name.
        while (flags == null || uid == null || size == -1 || envelope == null)
        {
            string name = (string)parser.ReadAtomStringOrNil().Value;
            if (string.Compare(name, "UID", true) == 0)
            {
                uid = (string)parser.ReadAtomStringOrNil().Value;
            }
            else if (string.Compare(name, "RFC822.SIZE", true) == 0)
            {
                size = int.Parse((string)parser.ReadAtomStringOrNil().Value);
            }
            else if (string.Compare(name, "FLAGS", true) == 0)
            {
                flags = parser.ReadFlagList();
            }
            else if (string.Compare(name, "ENVELOPE", true) == 0)
            {
                envelope = BuildEnvelope(parser);
            }
        }
        return CreateMailInfo(uid, size, flags, envelope);
    }

    private MailInfo ParseMailInfoUidOnly(ResponseParser parser)
    {
        string uid = null;
        while (uid == null)
        {
            // Item names are read until "UID" is found; the info then gets size 0 and no flags, so
            // Read and Deleted stay false.
            if (string.Compare((string)parser.ReadAtomStringOrNil().Value, "UID", true) == 0)
            {
                uid = (string)parser.ReadAtomStringOrNil().Value;
            }
        }
        return CreateMailInfo(uid, 0, null, null);
    }

    private MailInfo ParseMailInfo(ResponseParser parser)
    {
        string[] flags = null;
        string uid = null;
        int size = -1;
        // Same item loop as the envelope form, stopping once UID, RFC822.SIZE and FLAGS have all
        // been read.
        while (flags == null || uid == null || size == -1)
        {
            string name = (string)parser.ReadAtomStringOrNil().Value;
            if (string.Compare(name, "UID", true) == 0)
            {
                uid = (string)parser.ReadAtomStringOrNil().Value;
            }
            else if (string.Compare(name, "RFC822.SIZE", true) == 0)
            {
                size = int.Parse((string)parser.ReadAtomStringOrNil().Value);
            }
            else if (string.Compare(name, "FLAGS", true) == 0)
            {
                flags = parser.ReadFlagList();
            }
        }
        return CreateMailInfo(uid, size, flags, null);
    }

    private MailInfo ParseFetchResponse(ResponseLine line, bool withEnvelope)
    {
        ResponseParser parser = new ResponseParser(line);
        // For "* 3 FETCH (...)" it skips '*' and the sequence number; any other untagged reply,
        // such as "* 7 EXISTS", returns null and is skipped by the callers.
        parser.ExpectAsterisk();
        parser.ReadAtomStringOrNil();
        if (string.Compare(parser.ReadAtomStringOrNil().Value.ToString(), "FETCH", true) != 0)
        {
            return null;
        }
        parser.ExpectOpenParen();
        // The envelope form is chosen first, then UID-only mode, then the normal UID, size and
        // flags form.
        if (withEnvelope)
        {
            return ParseMailInfoWithEnvelope(parser);
        }
        if (client._IMAP4UIDOnly)
        {
            return ParseMailInfoUidOnly(parser);
        }
        return ParseMailInfo(parser);
    }

    private MailInfo CreateMailInfo(string uid, int size, string[] flags, string envelope)
    {
        MailInfo info = new MailInfo();
        info.UIDL = uid;
        info.Size = size;
        StringBuilder flagText = new StringBuilder();
        // System flags are matched case-insensitively and set Read, Deleted and the MailFlagsType
        // bits; every flag, including keywords, is kept in IMAP4MailFlags separated by spaces.
        for (int i = 0; flags != null && i < flags.Length; i++)
        {
            string flag = flags[i];
            if (string.Compare(flag, "\\SEEN", true) == 0)
            {
                info.Read = true;
                info.Flags |= MailFlagsType.Seen;
            }
            else if (string.Compare(flag, "\\DELETED", true) == 0)
            {
                info.Deleted = true;
                info.Flags |= MailFlagsType.Deleted;
            }
            else if (string.Compare(flag, "\\ANSWERED", true) == 0)
            {
                info.Flags |= MailFlagsType.Answered;
            }
            else if (string.Compare(flag, "\\DRAFT", true) == 0)
            {
                info.Flags |= MailFlagsType.Draft;
            }
            else if (string.Compare(flag, "\\FLAGGED", true) == 0)
            {
                info.Flags |= MailFlagsType.Flagged;
            }
            flagText.Append(flag);
            flagText.Append(" ");
        }
        info.IMAP4MailFlags = flagText.ToString().Trim();
        // A missing envelope is stored as an empty string rather than null.
        info.Envelope = envelope ?? "";
        return info;
    }

    public void Logout()
    {
        EnsureConnected();
        // Only logs out; the connection is still open and IsConnected stays true until Close runs.
        SendCommand("LOGOUT");
        ReadResponses();
        client.RaiseQuit();
    }

    public void MarkAsRead(MailInfo info, bool read)
    {
        EnsureConnected();
        // Skipped when the local Read state already matches, except in UID-only mode where that
        // state was never loaded.
        if (info.Read == read && !client._IMAP4UIDOnly)
        {
            return;
        }
        EnsureFolderSelected();
        // Adds or removes \Seen, so read=false on UID 12 sends "UID STORE 12 -FLAGS.SILENT
        // (\Seen)".
        string command = string.Format("UID STORE {0} {1}FLAGS.SILENT (\\Seen)", info.UIDL, read ? "+" : "-");
        SendCommand(command);
        ReadResponses();
        info.Read = read;
        if (read)
        {
            info.Flags |= MailFlagsType.Seen;
            info.IMAP4MailFlags = ChangeFlag(info.IMAP4MailFlags, "\\Seen", true);
            return;
        }
        info.Flags &= ~MailFlagsType.Seen;
        info.IMAP4MailFlags = ChangeFlag(info.IMAP4MailFlags, "\\Seen", false);
    }

    /// <summary>
    /// Rebuilds the space-separated flag text: the outer parentheses are trimmed, every item equal
    /// to the flag ignoring case is dropped, and the flag is appended when add is true. "\Seen
    /// \Flagged" with "\Deleted" added gives "\Seen \Flagged \Deleted"; removing "\Seen" from
    /// "\Seen \Flagged" gives "\Flagged " with a trailing space.
    /// </summary>
    private static string ChangeFlag(string flags, string flag, bool add)
    {
        string[] items = flags.Trim("() \t".ToCharArray()).Split(" ".ToCharArray());
        StringBuilder result = new StringBuilder();
        for (int i = 0; i < items.Length; i++)
        {
            string item = items[i];
            if (string.Compare(item, flag, true) != 0)
            {
                result.Append(item);
                result.Append(" ");
            }
        }
        if (add)
        {
            result.Append(flag);
        }
        return result.ToString();
    }

    public void Move(MailInfo info, Imap4Folder folder)
    {
        EnsureConnected();
        // Copy comes first, so a failed copy throws before the source is marked deleted; the
        // source stays in the folder until Expunge, which Quit runs when a folder is selected.
        Copy(info, folder);
        Delete(info);
    }

    public void Noop()
    {
        EnsureConnected();
        SendCommand("NOOP");
        ReadResponses();
    }

    public void Quit()
    {
        EnsureConnected();
        // Messages marked \Deleted are expunged before LOGOUT, but only when a folder was selected
        // in this session.
        if (folderSelected)
        {
            Expunge();
        }
        Logout();
    }

    public void RenameFolder(Imap4Folder folder, string newName)
    {
        EnsureConnected();
        string oldPath = folder.ServerPath;
        // Only the last path segment is replaced: "Work/Q1" renamed to "Q2" becomes "Work/Q2", and
        // a path without the delimiter is replaced entirely by the encoded new name.
        int pos = oldPath.LastIndexOf(delimiter);
        string newPath = pos != -1
            ? string.Format("{0}{1}{2}", oldPath.Substring(0, pos), delimiter, FolderNameCodec.EncodeFolderName(newName))
            : FolderNameCodec.EncodeFolderName(newName);
        string command = string.Format("RENAME \"{0}\" \"{1}\"", FolderNameCodec.QuoteEscape(oldPath), FolderNameCodec.QuoteEscape(newPath));
        SendCommand(command);
        ReadResponses();
        // The old FullPath is read before Rename runs so it can be used as the prefix when
        // rewriting the subfolders' paths.
        string oldFullPath = folder.FullPath;
        folder.Rename(newName);
        folder.ServerPath = newPath;
        RenameSubFolders(folder, oldPath, oldFullPath);
    }

    // The subfolders move with the renamed folder, so their paths take the new prefix.
    private void RenameSubFolders(Imap4Folder folder, string oldPath, string oldFullPath)
    {
        foreach (Imap4Folder child in folder.SubFolderList)
        {
            // The child's old paths are captured before they change and passed down, so each level
            // of the recursion matches grandchildren against their parent's former path.
            string childPath = child.ServerPath;
            string childFullPath = child.FullPath;
            // The old path plus the delimiter is matched ordinally, so "Work2" is not taken as a
            // child of "Work"; renaming "Work" to "Job" turns "Work/Q1" into "Job/Q1", and the
            // recursion then turns "Work/Q1/Jan" into "Job/Q1/Jan".
            if (childPath.StartsWith(oldPath + delimiter, StringComparison.Ordinal))
                child.ServerPath = folder.ServerPath + childPath.Substring(oldPath.Length);
            if (childFullPath.StartsWith(oldFullPath + delimiter, StringComparison.Ordinal))
                child.FullPath = folder.FullPath + childFullPath.Substring(oldFullPath.Length);
            RenameSubFolders(child, childPath, childFullPath);
        }
    }

    public void Reset()
    {
        EnsureConnected();
        EnsureFolderSelected();
        // Uses the sequence set 1:*, not UIDs, to remove \Deleted from every message in the
        // selected folder.
        SendCommand("STORE 1:* -FLAGS.SILENT (\\Deleted)");
        ReadResponses();
    }

    public void SelectFolder(Imap4Folder folder)
    {
        EnsureConnected();
        folderSelected = false;
        string command = string.Format("SELECT \"{0}\"", FolderNameCodec.QuoteEscape(folder.ServerPath));
        SendCommand(command);
        ReadResponses();
        // CurrentFolder changes only after SELECT succeeded; on failure the previous name is kept
        // and folderSelected stays false.
        CurrentFolder = folder.ServerPath;
        folderSelected = true;
    }

    private void EnsureFolderSelected()
    {
        // Lazy selection: SELECT is sent only when no selection is recorded.
        if (!folderSelected)
        {
            string command = string.Format("SELECT \"{0}\"", FolderNameCodec.QuoteEscape(CurrentFolder));
            SendCommand(command);
            ReadResponses();
            folderSelected = true;
        }
    }

    public void SetMailCategories(MailInfo info, CategoryCollection categories)
    {
        // Always throws; categories are not handled over IMAP here.
        throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
    }

    public void SetMailFlags(MailInfo info, string value)
    {
        // Always throws a plain Exception, not a MailServerException.
        throw new Exception("IMAP protocol doesn't support this method!");
    }

    public string GetMailFlags(MailInfo info)
    {
        // Always throws a plain Exception, whatever the message.
        throw new Exception("IMAP protocol doesn't support this method!");
    }

    public void ClearMailFlags(MailInfo info)
    {
        EnsureConnected();
        EnsureFolderSelected();
        // Replaces the message's whole server flag set with the system flags in info.Flags; STORE
        // FLAGS without + or - overwrites, so Seen plus Flagged on UID 12 sends "UID STORE 12
        // FLAGS.SILENT (\Seen \Flagged)", and no bits send "()". Keywords are not sent, and
        // IMAP4MailFlags is not changed.
        StringBuilder flags = new StringBuilder();
        if ((info.Flags & MailFlagsType.Seen) == MailFlagsType.Seen)
        {
            flags.Append("\\Seen ");
            info.Read = true;
        }
        else
        {
            info.Read = false;
        }
        if ((info.Flags & MailFlagsType.Answered) == MailFlagsType.Answered)
        {
            flags.Append("\\Answered ");
        }
        if ((info.Flags & MailFlagsType.Flagged) == MailFlagsType.Flagged)
        {
            flags.Append("\\Flagged ");
        }
        if ((info.Flags & MailFlagsType.Deleted) == MailFlagsType.Deleted)
        {
            flags.Append("\\Deleted ");
            info.Deleted = true;
        }
        else
        {
            info.Deleted = false;
        }
        if ((info.Flags & MailFlagsType.Draft) == MailFlagsType.Draft)
        {
            flags.Append("\\Draft ");
        }
        SendCommand(string.Format("UID STORE {0} FLAGS.SILENT ({1})", info.UIDL, flags.ToString().Trim()));
        ReadResponses();
    }

    private void EnsureConnected()
    {
        // Checks only whether a connection object is held; it does not test whether the socket is
        // still alive.
        if (connection == null)
        {
            throw new SocketException((int)SocketError.NotConnected);
        }
    }

    public void ChangeMailFlags(MailInfo info, string flags)
    {
        EnsureConnected();
        EnsureFolderSelected();
        // The given flags replace the full server set; surrounding parentheses are optional
        // because they are trimmed and added back.
        SendCommand(string.Format("UID STORE {0} FLAGS.SILENT ({1})", info.UIDL, flags.Trim("() \t".ToCharArray())));
        ReadResponses();
        info.IMAP4MailFlags = flags.Trim("() \t".ToCharArray());
        // Read and Deleted come from a case-insensitive substring search in the given text; the
        // Answered, Flagged and Draft bits in info.Flags are left unchanged.
        string upper = flags.ToUpper();
        info.Read = upper.IndexOf("\\SEEN") != -1;
        info.Deleted = upper.IndexOf("\\DELETED") != -1;
        if (info.Read)
        {
            info.Flags |= MailFlagsType.Seen;
        }
        else
        {
            info.Flags &= ~MailFlagsType.Seen;
        }
        if (info.Deleted)
        {
            info.Flags |= MailFlagsType.Deleted;
            return;
        }
        info.Flags &= ~MailFlagsType.Deleted;
    }

    public void SubscribeFolder(Imap4Folder folder)
    {
        EnsureConnected();
        SendCommand(string.Format("SUBSCRIBE \"{0}\"", FolderNameCodec.QuoteEscape(folder.ServerPath)));
        ReadResponses();
        // The local flag changes only after the server accepted the command.
        folder.Subscribed = true;
    }

    public void UnsubscribeFolder(Imap4Folder folder)
    {
        EnsureConnected();
        SendCommand(string.Format("UNSUBSCRIBE \"{0}\"", FolderNameCodec.QuoteEscape(folder.ServerPath)));
        ReadResponses();
        // As with SubscribeFolder, the local flag follows a successful reply.
        folder.Subscribed = false;
    }

    public MailInfo[] SearchMail(string criteria)
    {
        // The current folder is selected before UID SEARCH, since the search runs inside the
        // selected folder.
        EnsureFolderSelected();
        return SearchMailInfos(criteria, false);
    }

    string IMailProtocolHandler.SendCommand(string command)
    {
        EnsureConnected();
        // Surrounding whitespace is trimmed and a tag is added, so callers pass the command
        // without a tag.
        SendCommand(command.Trim());
        ResponseLine[] lines = ReadResponses();
        StringBuilder result = new StringBuilder();
        // Each response line is returned followed by CRLF.
        for (int i = 0; i < lines.Length; i++)
        {
            result.Append(lines[i].ToString());
            result.Append("\r\n");
        }
        return result.ToString();
    }

    public string GetFolderStatus(Imap4Folder folder)
    {
        EnsureConnected();
        // STATUS reads the folder's UIDVALIDITY and leaves the selected folder as it is.
        string command = string.Format("STATUS \"{0}\" (UIDVALIDITY)", FolderNameCodec.QuoteEscape(folder.ServerPath));
        SendCommand(command);
        ResponseLine[] lines = ReadResponses();
        for (int i = 0; i < lines.Length; i++)
        {
            // Reads the value after the keyword: from "* STATUS "Box" (UIDVALIDITY 7)" the text
            // after the keyword trims to "7)", the first ')' is at index 1, and "7" is returned.
            // With no closing character the result is "", and with no UIDVALIDITY line at all it
            // is also "".
            string line = lines[i].ToString().ToUpper();
            int pos = line.IndexOf("UIDVALIDITY");
            if (pos == -1)
            {
                continue;
            }
            string value = line.Substring(pos + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
            pos = value.IndexOfAny("])\r\n\t ".ToCharArray());
            if (pos != -1)
            {
                value = value.Substring(0, pos).Trim(" \t\r\n])".ToCharArray());
            }
            else
            {
                value = "";
            }
            return value;
        }
        return "";
    }

    public MailInfo[] GetMailInfosEx(GetMailInfosParamType param)
    {
        return GetMailInfos(param, true);
    }

    /// <summary>
    /// The timeout is in seconds and is split into IDLE rounds of at most 60 seconds, so 150
    /// seconds gives rounds of 60, 60 and 30. The method returns true as soon as one round sees the
    /// message count grow.
    /// </summary>
    public bool WaitNewMail(int timeout)
    {
        EnsureFolderSelected();
        int remaining = timeout;
        int interval = 60;
        while (remaining > 0)
        {
            int seconds = remaining <= interval ? remaining : interval;
            if (Idle(seconds))
            {
                return true;
            }
            remaining -= seconds;
        }
        return false;
    }

    private bool Idle(int seconds)
    {
        // A fresh baseline count is taken and IDLE is started each round, then the connection is
        // polled every 100 ms against the wall clock until new mail arrives or the round's time
        // has passed.
        StartIdle();
        bool hasNewMail = false;
        bool timedOut = false;
        DateTime start = DateTime.Now;
        DateTime end = start.AddSeconds(seconds);
        while (!hasNewMail && !timedOut)
        {
            hasNewMail = CheckNewMail();
            // Gives the client a chance to stop the wait on every pass of the loop.
            client.CheckTerminated();
            Thread.Sleep(100);
            timedOut = DateTime.Now >= end;
        }
        StopIdle();
        return hasNewMail;
    }

    private bool CheckNewMail()
    {
        // Reads every line already waiting and keeps the last EXISTS value, parsed as in
        // GetMailCount; other untagged lines are read and discarded. The result is true only when
        // the count rose above the baseline, and the new count becomes the baseline either way.
        int count = mailCount;
        while (connection.PollData())
        {
            string line = connection.ReadLineBin(2048).ToString().ToUpper();
            int pos = line.IndexOf(" EXISTS");
            if (pos == -1)
            {
                continue;
            }
            line = line.Substring(0, pos).Trim();
            pos = line.IndexOf(' ');
            if (pos == -1)
            {
                continue;
            }
            line = line.Substring(pos + 1);
            int value;
            if (int.TryParse(line, out value))
            {
                count = value;
            }
        }
        bool result = count > mailCount;
        mailCount = count;
        return result;
    }

    private void StartIdle()
    {
        // GetMailCount re-selects CurrentFolder to get the baseline before IDLE starts; IDLE must
        // then be answered with '+', or ReadContinuation throws.
        mailCount = GetMailCount();
        SendCommand("IDLE");
        ReadContinuation();
    }

    private void StopIdle()
    {
        // DONE is untagged and leaves the tag unchanged, so ReadResponses waits for the tagged
        // completion of the IDLE command.
        SendLine("DONE");
        ReadResponses();
    }
}
