/*
 * Runs an IMAP4 client session: it connects, reads the greeting, secures the link with implicit
 * TLS or STARTTLS, authenticates, then reads the server's capabilities and folder hierarchy
 * separator. After that it appends messages, copies them, creates folders, and sets or clears the
 * \Deleted flag. Every tagged command goes through SendCommand, which advances the tag.
 * ReadResponse waits for the line carrying the current tag, so each command's response must be
 * read before the next command is sent. Connect fixes the order: close any old link, open the
 * connection, run the greeting, TLS and login steps, and only then probe capabilities and the
 * separator.
 */
using System;
using System.Globalization;

namespace IxneVexMail.Protocol.Imap4
{
    internal partial class ImapSession : MailProtocolBase
    {
        private readonly MailClient _mailClient;

        private MailServer _server;

        private MailConnection _connection;

        /// <summary>
        /// Stays '/' until ReadFolderSeparator takes the first character of the server's LIST
        /// reply; CreateFolder joins parent and child paths with it.
        /// </summary>
        private char _folderSeparator = '/';

        /// <summary>
        /// Holds the raw text last written, CRLF included; both SendCommand and SendLine overwrite
        /// it.
        /// </summary>
        private string _lastCommand = "";

        private string _currentFolder = "INBOX";

        private bool _folderSelected;

        private bool _connected;

        /// <summary>
        /// Starts at 1, but SendCommand advances it before use, so the first command on a new
        /// session object is tagged A002.
        /// </summary>
        private int _tagNumber = 1;

        private bool _supportsUtf8;

        private bool _supportsImap4Rev2;

        private bool _supportsXOAuth2;

        private bool _supportsNtlm;

        private bool _supportsCramMd5;

        private int _mailCount;

        public string CurrentFolder
        {
            get
            {
                return _currentFolder;
            }
            private set
            {
                _currentFolder = value;
            }
        }

        public bool IsConnected
        {
            get
            {
                return _connected;
            }
            private set
            {
                _connected = value;
            }
        }

        /// <summary>
        /// Pads to three digits, so 7 gives "A007" and 999 gives "A999".
        /// </summary>
        private string CommandTag => string.Format("A{0:000}", _tagNumber);

        /// <summary>
        /// The same tag followed by a single space, the way a tagged response line begins.
        /// </summary>
        private ByteText CommandTagPrefix => (ByteText)string.Format("A{0:000} ", _tagNumber);

        public ImapSession(MailClient mailClient)
        {
            _mailClient = mailClient;
        }

        private void NextTag()
        {
            // Wraps after 999: 998 becomes 999 and 999 becomes 1, so tags always keep three
            // digits.
            _tagNumber = ((_tagNumber <= 998) ? (_tagNumber + 1) : 1);
        }

        private void SendCommand(string command)
        {
            // The tag is advanced before the line is built, so the ReadResponse that follows looks
            // for this command's tag.
            NextTag();
            _lastCommand = string.Format("{0} {1}\r\n", CommandTag, command);
            _connection.Send(_lastCommand);
        }

        private void SendLine(string line)
        {
            // Sends no tag and leaves the tag counter alone, so SASL answers and the CRLF ending
            // an APPEND literal still resolve against the pending command's tag.
            _lastCommand = string.Format("{0}\r\n", line);
            _connection.Send(_lastCommand);
        }

        private void ReadCapabilities()
        {
            // Cleared first so a reconnect to a different server keeps none of the earlier
            // results.
            _supportsUtf8 = false;
            _supportsImap4Rev2 = false;
            _supportsXOAuth2 = false;
            _supportsNtlm = false;
            _supportsCramMd5 = false;
            SendCommand("CAPABILITY");
            ByteText[] lines = ReadResponse();
            for (int i = 0; i < lines.Length; i++)
            {
                // Each response line is split on single spaces, so tokens such as "*" and
                // "CAPABILITY" are compared too; they simply match no branch.
                string[] capabilities = lines[i].ToString().Trim().Split(" ".ToCharArray());
                for (int j = 0; j < capabilities.Length; j++)
                {
                    string capability = capabilities[j];
                    if (string.Compare(capability, "IMAP4rev2", ignoreCase: true) == 0)
                    {
                        _supportsImap4Rev2 = true;
                    }
                    else if (string.Compare(capability, "AUTH=XOAUTH2", ignoreCase: true) == 0)
                    {
                        _supportsXOAuth2 = true;
                    }
                    else if (string.Compare(capability, "AUTH=NTLM", ignoreCase: true) == 0)
                    {
                        _supportsNtlm = true;
                    }
                    else if (string.Compare(capability, "AUTH=CRAM-MD5", ignoreCase: true) == 0)
                    {
                        _supportsCramMd5 = true;
                    }
                    else if (string.Compare(capability, 0, "UTF8=", 0, "UTF8=".Length, ignoreCase: true) == 0)
                    {
                        _supportsUtf8 = true;
                    }
                }
            }
        }

        private ByteText[] ReadResponse()
        {
            ResponseReader reader = new ResponseReader(_connection, CommandTag);
            return reader.ReadAll();
        }

        private string ReadContinuation()
        {
            // Expects a "+" continuation line. Any other line is parsed as a tag followed by a
            // status atom, and MailServerException is thrown with that status (for example "NO")
            // and the line. If either token is not an atom, the status used is "BAD".
            string line = _connection.ReadLine(2048).ToString();
            if (line[0] != '+')
            {
                ResponseTokenizer tokenizer = new ResponseTokenizer((ByteText)line);
                if (tokenizer.ReadNext().Kind != TokenKind.Atom)
                {
                    throw new MailServerException("BAD", line);
                }
                ResponseToken status = tokenizer.ReadNext();
                if (status.Kind != TokenKind.Atom)
                {
                    throw new MailServerException("BAD", line);
                }
                throw new MailServerException((string)status.Value, line);
            }
            // Returns the whole line with its leading "+"; callers strip it with Substring(1)
            // before Base64-decoding the challenge.
            return line;
        }

        public void AppendMail(Imap4Folder folder, byte[] message)
        {
            AppendMail(folder, message, null);
        }

        public void AppendMail(Imap4Folder folder, byte[] message, string flags)
        {
            AppendMail(folder, message, flags, DateTime.MinValue);
        }

        public void AppendMail(Imap4Folder folder, byte[] message, string flags, DateTime internalDate)
        {
            // Surrounding parentheses, spaces and tabs are trimmed, so "(\Seen)" and "\Seen" both
            // become "\Seen"; the command adds the parentheses back.
            string flagList = ((!string.IsNullOrEmpty(flags)) ? flags.Trim("() \t".ToCharArray()) : "");
            string dateText = "";
            if (internalDate != DateTime.MinValue)
            {
                if (internalDate != DateTime.MinValue)
                {
                    // The "zzz" pattern gives an offset like "+02:00". Removing the character
                    // three places from the end drops the colon, leaving the "+0200" form that
                    // IMAP dates use; the en-US culture keeps month names in English.
                    dateText = internalDate.ToString("dd-MMM-yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
                    dateText = dateText.Remove(dateText.Length - 3, 1);
                }
            }
            // Four branches include or omit the flag list and the date; the {n} literal always
            // gives the message's byte length.
            if (string.IsNullOrEmpty(flagList) && string.IsNullOrEmpty(dateText))
            {
                SendCommand(string.Format("APPEND \"{0}\" {{{1}}}", ImapFolderName.Quote(folder.ServerPath), message.Length));
            }
            else if (string.IsNullOrEmpty(flagList))
            {
                SendCommand(string.Format("APPEND \"{0}\" \"{1}\" {{{2}}}", ImapFolderName.Quote(folder.ServerPath), dateText, message.Length));
            }
            else if (string.IsNullOrEmpty(dateText))
            {
                SendCommand(string.Format("APPEND \"{0}\" ({1}) {{{2}}}", ImapFolderName.Quote(folder.ServerPath), flagList, message.Length));
            }
            else
            {
                SendCommand(string.Format("APPEND \"{0}\" ({1}) \"{2}\" {{{3}}}", ImapFolderName.Quote(folder.ServerPath), flagList, dateText, message.Length));
            }
            // Waits for the server's go-ahead before sending any message bytes; a refusal throws
            // here, before the literal is written.
            ReadContinuation();
            _connection.Write(message, 0, message.Length);
            // The empty line ends the command line that began before the literal, and the tagged
            // result of APPEND is then read.
            SendLine("");
            ReadResponse();
        }

        public void Close()
        {
            // Safe to call when nothing is open; Connect calls it first so that reconnecting drops
            // the old connection.
            if (_connection != null)
            {
                _connection.Close();
                _connection = null;
            }
            IsConnected = false;
        }

        public void Connect(MailServer server)
        {
            Close();
            _server = server;
            _connection = ConnectionFactory.Create(_mailClient, server);
            _mailClient.OnConnected();
            OpenSession();
            // Set only after greeting, TLS and login all succeed, so a failure inside OpenSession
            // leaves the session marked disconnected.
            IsConnected = true;
            ReadCapabilities();
            ReadFolderSeparator();
        }

        private void OpenSession()
        {
            if (_server.SSLConnection)
            {
                // ConnectSSL, or Auto on any port but 143 (for example 993), starts TLS before the
                // greeting. Auto on 143 and the other SSL types use STARTTLS after a plain
                // greeting.
                if (_server.SSLType == SSLConnectType.ConnectSSL || (_server.SSLType == SSLConnectType.Auto && _server.Port != 143))
                {
                    ConnectSsl();
                    Authenticate();
                }
                else
                {
                    ConnectStartTls();
                    Authenticate();
                }
            }
            else
            {
                ConnectPlain();
                Authenticate();
            }
        }

        private void StartSsl()
        {
            _mailClient.OnSecuring();
            _connection.UpgradeToSsl(_mailClient.NativeSSLMode, (int)_mailClient.EnabledSslProtocols);
        }

        private void ConnectStartTls()
        {
            // The greeting is read in plain text and STARTTLS must get its tagged reply before the
            // stream is upgraded.
            ReadGreeting();
            SendCommand("STARTTLS");
            ReadResponse();
            StartSsl();
        }

        private void ConnectSsl()
        {
            // The TLS handshake comes first, so the greeting is read over the encrypted stream.
            StartSsl();
            ConnectPlain();
        }

        private void ConnectPlain()
        {
            ReadGreeting();
        }

        private void Authenticate()
        {
            // Any AuthType other than these three falls back to LOGIN.
            switch (_server.AuthType)
            {
                case ServerAuthType.AuthCRAM5:
                    AuthCramMd5();
                    break;
                case ServerAuthType.AuthNTLM:
                    AuthNtlm();
                    break;
                case ServerAuthType.AuthXOAUTH2:
                    AuthXOAuth2();
                    break;
                default:
                    AuthLogin();
                    break;
            }
            _mailClient.OnAuthorized();
        }

        private void AuthCramMd5()
        {
            byte[] challenge = null;
            string digest;
            string answer;
            string command = "AUTHENTICATE CRAM-MD5";
            SendCommand(command);
            challenge = Convert.FromBase64String(ReadContinuation().Substring(1).Trim());
            // The Base64 challenge after "+" is decoded and combined with the password, whose
            // bytes come from the platform default encoding. The answer is the user name, a space
            // and the digest, sent Base64-encoded.
            digest = CramMd5.ComputeDigest(System.Text.Encoding.Default.GetBytes(_server.Password), challenge);
            answer = string.Format("{0} {1}", _server.User, digest);
            byte[] answerBytes = System.Text.Encoding.Default.GetBytes(answer);
            SendLine(Convert.ToBase64String(answerBytes));
            ReadResponse();
        }

        private void AuthNtlm()
        {
            SendCommand("AUTHENTICATE NTLM");
            // The server first sends a "+" continuation with no challenge data. The first NTLM
            // message is made with no input, and the second is built from the server's decoded
            // challenge.
            ReadContinuation();
            NtlmAuthenticator ntlm = new NtlmAuthenticator();
            ntlm.Initialize("NTLM", _server.User, _server.Password);
            byte[] message = ntlm.NextMessage(null);
            SendLine(Convert.ToBase64String(message));
            byte[] challenge = Convert.FromBase64String(ReadContinuation().Substring(1).Trim());
            message = ntlm.NextMessage(challenge);
            SendLine(Convert.ToBase64String(message));
            ReadResponse();
        }

        private void AuthXOAuth2()
        {
            // Builds the XOAUTH2 initial response from "user=" and "auth=Bearer" fields separated
            // by \x01 and ended by two \x01, with the Password field used as the bearer token. It
            // is sent Base64-encoded on the command line itself.
            string sasl_string = $"user={_server.User}\x01" +  $"auth=Bearer {_server.Password}\x01" + $"\x01";
            byte[] sl_bytes = System.Text.Encoding.UTF8.GetBytes(sasl_string);
            string sl_cmdbytes = $"AUTHENTICATE XOAUTH2 {Convert.ToBase64String(sl_bytes)}";
            SendCommand(sl_cmdbytes);
            ByteText data = _connection.ReadLine(2048);
            // A "+" continuation gets an empty reply to close the exchange before the tagged
            // result is read. A line not starting with "*" is checked as the tagged reply to this
            // command. An untagged line means reading continues until the tagged line.
            if (data[0] == '+')
            {
                SendLine("");
                ReadResponse();
            }
            else if (data[0] != '*')
            {
                ResponseReader.CheckTaggedResponse(data, CommandTag);
            }
            else
            {
                ReadResponse();
            }
        }

        private void AuthLogin()
        {
            // A non-empty password not starting with '"' is quoted, with backslashes and quotes
            // escaped, so a"b is sent as "a\"b". An empty password or one starting with '"' is
            // sent as is, and the user name is never quoted.
            string command = ((_server.Password.Length > 0 && _server.Password[0] != '"') ? string.Format("LOGIN {0} \"{1}\"", _server.User, _server.Password.Replace("\\", "\\\\").Replace("\"", "\\\"")) : string.Format("LOGIN {0} {1}", _server.User, _server.Password));
            SendCommand(command);
            ReadResponse();
        }

        private void ReadGreeting()
        {
            string greeting = _connection.ReadLine(2048).ToString();
            // The greeting must begin with "* OK" in any letter case; any other greeting, such as
            // "* BYE", is rejected with status "BAD".
            if (greeting[0] != '*' || string.Compare(greeting, 0, "* OK", 0, "* OK".Length, ignoreCase: true) != 0)
            {
                throw new MailServerException("BAD", greeting);
            }
        }

        private void ReadFolderSeparator()
        {
            // LIST with two empty arguments only asks for the hierarchy separator.
            SendCommand("LIST \"\" \"\"");
            ByteText[] lines = ReadResponse();
            if (lines.Length != 0)
            {
                ResponseTokenizer tokenizer = new ResponseTokenizer(lines[0]);
                // The untagged prefix, the word LIST and the flag list are skipped, so the next
                // string is the separator; if it is empty, the default separator stays.
                tokenizer.SkipUntagged();
                tokenizer.ReadString();
                tokenizer.ReadList();
                string separator = (string)tokenizer.ReadString().Value;
                if (separator.Length > 0)
                {
                    _folderSeparator = separator[0];
                }
            }
        }

        public void CopyMail(MailInfo mail, Imap4Folder folder)
        {
            EnsureConnected();
            EnsureFolderSelected();
            // The message's UIDL value is used as the IMAP UID.
            string command = $"UID COPY {mail.UIDL} \"{ImapFolderName.Quote(folder.ServerPath)}\"";
            SendCommand(command);
            ReadResponse();
        }

        public Imap4Folder CreateFolder(Imap4Folder parent, string name)
        {
            EnsureConnected();
            // A child path is the parent's server path, the separator and the encoded name. A
            // top-level folder is just the encoded name.
            string path = ((parent != null) ? string.Format("{0}{1}{2}", parent.ServerPath, _folderSeparator, ImapFolderName.Encode(name)) : ImapFolderName.Encode(name));
            string command = $"CREATE \"{ImapFolderName.Quote(path)}\"";
            SendCommand(command);
            ReadResponse();
            // The folder object is built locally after the tagged reply and is not re-read from
            // the server; only a given parent gets it added to its children.
            Imap4Folder imap4Folder = new Imap4Folder(path, _folderSeparator);
            if (parent != null)
            {
                parent.ChildFolders.Add(imap4Folder);
            }
            return imap4Folder;
        }

        public void DeleteMail(MailInfo mail)
        {
            EnsureConnected();
            // Mail already marked deleted is skipped, unless the client's _IMAP4UIDOnly flag is
            // set, in which case the STORE is always sent.
            if (mail.Deleted && !_mailClient._IMAP4UIDOnly)
            {
                return;
            }
            EnsureFolderSelected();
            // FLAGS.SILENT adds \Deleted without the server echoing the new flags; under IMAP the
            // message stays in the folder until it is expunged.
            string command = $"UID STORE {mail.UIDL} +FLAGS.SILENT (\\Deleted)";
            SendCommand(command);
            ReadResponse();
            // Local state changes only after the tagged response returns, and it is kept in three
            // places: the Deleted property, the Flags bits and the IMAP flag string.
            mail.Deleted = true;
            mail.Flags |= MailFlagsType.Deleted;
            mail.IMAP4MailFlags = SetFlag(mail.IMAP4MailFlags, "\\Deleted", value: true);
        }

        public void UndeleteMail(MailInfo mail)
        {
            EnsureConnected();
            // Mirrors DeleteMail: mail not marked deleted is skipped unless _IMAP4UIDOnly is set,
            // and \Deleted is removed instead of added.
            if (!mail.Deleted && !_mailClient._IMAP4UIDOnly)
            {
                return;
            }
            EnsureFolderSelected();
            string command = $"UID STORE {mail.UIDL} -FLAGS.SILENT (\\Deleted)";
            SendCommand(command);
            ReadResponse();
            mail.Deleted = false;
            mail.Flags &= ~MailFlagsType.Deleted;
            mail.IMAP4MailFlags = SetFlag(mail.IMAP4MailFlags, "\\Deleted", value: false);
        }
    }
}
