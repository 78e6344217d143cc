/*
 * Drives an IMAP session over one connection held in m_oConnection. Connect closes any previous
 * session, opens a socket, and then runs security negotiation, authentication, a CAPABILITY query
 * and a LIST for the hierarchy delimiter, in that order. Every command goes through SendCmd, which
 * tags it A001 to A999. The following ReadResponse parses replies against that same tag, so each
 * read must happen before the next command is sent. Continuation data such as auth replies,
 * literal bytes and the closing CRLF goes out untagged through SendRawData. Folder and message
 * operations (APPEND, COPY, CREATE, STORE) reuse the stored delimiter and update local objects
 * only after the server has replied.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using IxneVexMail;

internal partial class zwvtxldp : zwvtxldz
{
		/// <summary>
		/// Backed by _strSelectedFolder, which starts as "INBOX"; only this class can change it.
		/// </summary>
		public String _SelectedFolderName
		{
			get { return _strSelectedFolder; }
			private set { _strSelectedFolder = value; }
		}

		/// <summary>
		/// Connect sets this true after authentication, and Logoff resets it to false.
		/// </summary>
		public bool _SelectedFolder
		{
			get { return _boolSelectedFolder; }
			private set { _boolSelectedFolder = value; }
		}
        private readonly MailClient m_oMailClient;
        private MailServer m_oServer;
        private zwvtxldx m_oConnection = null;
        private bool _boolReserved = false;
        private bool _SupportUTF8 = false;
        private bool _IMAP4rev2 = false;
        private bool _SupportX_OAUTH2 = false;
        private bool _SupportNTLM = false;
        private bool _SupportCramMD5 = false;
        private int m_nReserved = 0;

        /// <summary>
        /// Holds '/' until FetchHierarchyDelimiter replaces it with the server's separator.
        /// imap_create uses it to join a parent path with a child name.
        /// </summary>
        private char m_HierarchySepDelim = '/';
        /// <summary>
        /// Keeps the last line written, including its CRLF, whether it was tagged or raw.
        /// </summary>
        private String m_strCurrentCmd = "";
        private String _strSelectedFolder = "INBOX";

        /// <summary>
        /// SetNextCmdID runs before every send, so the first tag actually sent is A002, not A001.
        /// </summary>
        private int m_commandID = 1; //command id
        private bool _boolSelectedFolder = false;

        public zwvtxldp(MailClient oClient)
        {
            m_oMailClient = oClient;
        }

        private void SetNextCmdID()
        {
            // Wraps after 999: 998 becomes 999, then 999 becomes 1. Tags therefore always stay
            // three digits.
            m_commandID = m_commandID > 998 ? 1 : m_commandID + 1;
        }

        /// <summary>
        /// Advances the tag before formatting, so CurrentCmdID afterwards names the command just
        /// sent; ReadResponse depends on that to find the tagged completion line.
        /// </summary>
        private void SendCmd(String strCmd)
        {
            SetNextCmdID();

            m_strCurrentCmd = String.Format("{0} {1}\r\n",
                        CurrentCmdID,
                        strCmd);

            m_oConnection.zsmepmdo(m_strCurrentCmd);
        }

        private string CurrentCmdID
        {
            get
            {
                // Zero-pads to three digits, so 7 gives "A007" and 123 gives "A123".
                return String.Format("A{0:000}", m_commandID);
            }
        }
        /// <summary>
        /// Same tag as CurrentCmdID plus a trailing space, converted through zwvtxlci's implicit
        /// string operator.
        /// </summary>
        private zwvtxlci CurrentCmdTag
        {
            get
            {
                return (zwvtxlci)String.Format("A{0:000} ", m_commandID);
            }
        }

        /// <summary>
        /// Sends a line without a tag and without advancing the command ID. It is used for replies
        /// inside an AUTHENTICATE exchange and for the CRLF that ends an APPEND literal.
        /// </summary>
        private void SendRawData(String strRawCmd)
        {
            m_strCurrentCmd = String.Format("{0}\r\n", strRawCmd);
            m_oConnection.zsmepmdo(m_strCurrentCmd);
        }

        // ------------ fetch server support capabilities

        private void FetchCapabilities()
        {
            String capaCmd = "CAPABILITY";

            // Every capability flag is cleared before the response is parsed, so one reported by
            // an earlier connection does not survive a reconnect.
            _SupportUTF8 = false;

            SendCmd(capaCmd);
            zwvtxlci[] lines = ReadResponse();

            _SupportX_OAUTH2 = false;
            _SupportNTLM = false;
            _SupportCramMD5 = false;

            _IMAP4rev2 = false;

            string[] parts = null;
            string strCap = null;

            for (int j = 0;j< lines.Length;j++)
            {
                // Each response line is split on single spaces and every token is compared
                // case-insensitively. For example, "* CAPABILITY IMAP4rev1 AUTH=XOAUTH2" sets only
                // _SupportX_OAUTH2, because IMAP4rev1 is not IMAP4rev2.
                parts = lines[j].ToString().Trim().Split(" ".ToCharArray());
                for (int i = 0; i < parts.Length; i++)
                {   
                    strCap = parts[i];
                    if (string.Compare(strCap, "IMAP4rev2", true) ==0) _IMAP4rev2 = true;
                    else if (string.Compare(strCap, "AUTH=XOAUTH2", true) == 0) _SupportX_OAUTH2 = true;
                    else if (string.Compare(strCap, "AUTH=NTLM", true) == 0) _SupportNTLM = true;
                    else if (string.Compare(strCap, "AUTH=CRAM-MD5", true) == 0) _SupportCramMD5 = true;
                    else if (string.Compare(strCap, 0, "UTF8=", 0, "UTF8=".Length, true) == 0)
                    {
                        // Matches on the prefix alone, so any "UTF8=" variant such as
                        // "UTF8=ACCEPT" sets this flag.
                        _SupportUTF8 = true;
                    }
                }
            }
        }

        /// <summary>
        /// Hands the connection and the tag of the last SendCmd to zwvtxldq, and returns the lines
        /// its zysysunn produces.
        /// </summary>
        private zwvtxlci[] ReadResponse()
        {
            zwvtxldq oResponseParser = new zwvtxldq(m_oConnection, CurrentCmdID);
            return oResponseParser.zysysunn();
        }

        /// <summary>
        /// Accepts only a continuation line, one that starts with '+', and returns it with the '+'
        /// still in place. Any other line always ends in a MailServerException that carries the raw
        /// line. The exception's code is the string value read through zjdjygli when that value's
        /// tag is zwvtxldr.zngxyqol, and "BAD" otherwise.
        /// </summary>
        private String ReadResponseLine()
        {
            String retLine = "";
            String svLine = m_oConnection.zsmepmeb(2048).ToString();

            if (svLine[0] != '+')
            {
                zwvtxldt cmdResponse = new zwvtxldt((zwvtxlci)svLine);
                if (cmdResponse.zjdjygli().ztmkelqv != zwvtxldr.zngxyqol)
                {
                    throw (new MailServerException("BAD", svLine));
                }

                zwvtxlds status = cmdResponse.zjdjygli();

                if (status.ztmkelqv != zwvtxldr.zngxyqol)
                    throw (new MailServerException("BAD", svLine));

                throw (new MailServerException((String)status.ztmkelqw, svLine));

            }
            else
                retLine = svLine;
            return retLine;
        }

        /// <summary>
        /// Appends with no flags and no internal date.
        /// </summary>
        public void imap_append(Imap4Folder f, byte[] message_bytes)
        {
            imap_append(f, message_bytes, null);
        }

        /// <summary>
        /// Passes DateTime.MinValue, which the full overload treats as "no date".
        /// </summary>
        public void imap_append(Imap4Folder f, byte[] message_bytes, string flags)
        {
			imap_append(f, message_bytes, flags, DateTime.MinValue);
        }

		public void imap_append(Imap4Folder f, byte[] message_bytes, string flags, DateTime idate)
		{
			// Strips parentheses, spaces and tabs from both ends, so "(\Seen \Flagged)" becomes
			// "\Seen \Flagged"; the format string adds the parentheses back.
			string imapFlags = (String.IsNullOrEmpty(flags)) ? "" : flags.Trim("() \t".ToCharArray());
			string imapDate = "";
			// A date is used only together with flags; with no flags, any date passed in is
			// dropped.
			if (!String.IsNullOrEmpty(imapFlags))
			{
				if (idate != DateTime.MinValue)
				{
					// The en-US culture keeps English month abbreviations whatever the machine
					// locale is.
					imapDate = idate.ToString("dd-MMM-yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
					// Removes the colon in the zone offset, turning "+01:00" into "+0100" as
					// IMAP's date-time form expects.
					imapDate = imapDate.Remove(imapDate.Length - 3, 1);
				}
			}

			// send append cmd
			if (String.IsNullOrEmpty(imapFlags))
			{
                // Doubled braces produce literal braces, so a 123-byte message ends the command
                // with "{123}" to announce the literal that follows.
                SendCmd(String.Format("APPEND \"{0}\" {{{1}}}",
                    zwvtxldu.zrnitpcq(f.ServerPath),
                    message_bytes.Length));
            }
			else if (String.IsNullOrEmpty(imapDate))
			{
                SendCmd(String.Format("APPEND \"{0}\" ({1}) {{{2}}}",
                    zwvtxldu.zrnitpcq(f.ServerPath),
                    imapFlags,
                    message_bytes.Length));
            }
			else
			{
                SendCmd(String.Format("APPEND \"{0}\" ({1}) \"{2}\" {{{3}}}",
                    zwvtxldu.zrnitpcq(f.ServerPath),
                    imapFlags,
                    imapDate,
                    message_bytes.Length));
            }

			// The server must answer '+' before the bytes go out; any other reply throws here, so
			// the message is not sent.
			ReadResponseLine(); // command continuation			

			// append message data

			m_oConnection.zsmepmdk(message_bytes, 0, message_bytes.Length);
            // The empty raw line supplies the CRLF that ends the APPEND command after the literal.
            SendRawData(""); // CRLF

			// Reads the tagged completion for the APPEND.
			ReadResponse();

		}

		/// <summary>
		/// Leaves the connection alone when none is open, which lets Connect call this
		/// unconditionally.
		/// </summary>
		public void Logoff()
		{
			if (m_oConnection != null)
			{
				m_oConnection.zsmepmel();
				m_oConnection = null;
			}

			_SelectedFolder = false;
		}

		/// <summary>
		/// Logon to an IMAP server
		/// </summary>
		/// <param name="oServer"></param>
        public void Connect(MailServer oServer)
        {
            // Any existing session is closed and cleared before the new connection replaces it.
            Logoff();

            m_oServer = oServer;

			// Connect to the host
            m_oConnection = zwvtxleb.zqmjacpd(m_oMailClient, oServer);

            m_oMailClient.zytyldue();

            // request authentication
			NegotiateSecurity();

			// Set only after authentication succeeds; the capability and delimiter queries that
			// follow need an authenticated session.
			_SelectedFolder = true;

            FetchCapabilities();
            FetchHierarchyDelimiter();
        }

        /// <summary>
        /// Without SSL, the greeting is read in plain text. ConnectSSL performs the TLS handshake
        /// first and then reads the greeting. Any other non-default type, or port 143, upgrades
        /// with STARTTLS. What remains, such as the default type on another port, is handled like
        /// ConnectSSL.
        /// </summary>
        private void NegotiateSecurity()
        {
            if (!m_oServer.SSLConnection)
            {
                ReadGreeting();
                Authenticate();
                return;
            }

            if (m_oServer.SSLType == SSLConnectType.ConnectSSL)
            {
                StartSslSession();
                Authenticate();
            }
            else if (m_oServer.SSLType != default(SSLConnectType) || m_oServer.Port == 143)
            {
				// TLS protocol
                StartTls();
                Authenticate();
            }
            else
            {
                StartSslSession();
                Authenticate();
            }
        }

		private void StartSsl()
		{
            m_oMailClient.zytyldug();
            // The SSL protocol enum is passed to zsmepmeg as its integer value.
            m_oConnection.zsmepmeg(m_oMailClient.NativeSSLMode, (int)m_oMailClient.EnabledSslProtocols);
		}

        private void StartSslSession()
        {
            StartSsl();
            ReadGreeting();
        }

        /// <summary>
        /// The greeting must be an untagged OK; anything else throws.
        /// </summary>
        private void ReadGreeting()
        {
            CheckOkResponse();
        }

        /// <summary>
        /// The greeting is read and STARTTLS completes in plain text; only then does the handshake
        /// start, since the server switches to TLS after its OK.
        /// </summary>
        private void StartTls()
        {
            CheckOkResponse();

            //send StartTLS
            SendCmd("STARTTLS");                
            ReadResponse();
                
            StartSsl();
        }

        /// <summary>
        /// Chooses the method from AuthType alone; the capability flags are fetched later and are
        /// not consulted here. Any unlisted type falls back to LOGIN.
        /// </summary>
        private void Authenticate()
        {
            switch (m_oServer.AuthType)
            {
                case ServerAuthType.AuthCRAM5:
                    AuthCramMD5(); // Authenticate using CRAM-MD5
					break;
				case ServerAuthType.AuthNTLM:
					AuthNtlm(); // Authenticate using NTLM
					break;
				case ServerAuthType.AuthXOAUTH2:
                    AuthXOAuth2(); // Authenticate using XOAUTH2
					break;
				default:
					AuthLogin(); // Authenticate using USER&PASS
					break;
            }

            m_oMailClient.zytylduf();
        }

        private void AuthCramMD5()
        {
			SendCmd("AUTHENTICATE CRAM-MD5");

			// The challenge arrives as "+ <base64>"; dropping the '+' and trimming leaves the
			// Base64 text to decode.
			byte[] challenge = Convert.FromBase64String(ReadResponseLine().Substring(1).Trim());

			// The password is converted with Encoding.Default, so its bytes depend on the
			// platform's default encoding.
			string digest = zwvtxlco.zwnihloe(System.Text.Encoding.Default.GetBytes(m_oServer.Password), challenge);

			// The reply is the user name, a space, and the digest, Base64-encoded as a single
			// untagged line.
			string s4 = String.Format("{0} {1}", m_oServer.User, digest);
			byte[] data4 = System.Text.Encoding.Default.GetBytes(s4);
			SendRawData(Convert.ToBase64String(data4));

			ReadResponse();	
        }
        
        /// <summary>
        /// Two rounds: an empty continuation prompts the first token, made by zlejecuj(null); the
        /// server's second '+' line is decoded and passed back to zlejecuj to produce the final
        /// token.
        /// </summary>
        private void AuthNtlm()
        {
            byte[] buff;

			SendCmd("AUTHENTICATE NTLM");

			// wait for continuation response
            ReadResponseLine();

			zwvtxlck ob = new zwvtxlck();
			ob.zlejecug("NTLM", m_oServer.User, m_oServer.Password);
			buff = ob.zlejecuj(null);

			SendRawData(Convert.ToBase64String(buff));

			String svLine = ReadResponseLine();

			byte[] b64data = Convert.FromBase64String(svLine.Substring(1).Trim());

			buff = ob.zlejecuj(b64data);

			SendRawData(Convert.ToBase64String(buff));

			ReadResponse();	
        }

		private void AuthXOAuth2()
		{
			// The Password field supplies the bearer token. Fields are separated by \x01 and the
			// whole string ends with two of them, following the XOAUTH2 layout.
			string sup = String.Format("user={0}\x01auth=Bearer {1}\x01\x01", m_oServer.User, m_oServer.Password);
            byte[] authData = Encoding.UTF8.GetBytes(sup);
            // The encoded string travels as an initial response on the same line, so no '+' prompt
            // is awaited first.
            SendCmd(String.Format("AUTHENTICATE XOAUTH2 {0}", System.Convert.ToBase64String(authData)));

            zwvtxlci line = m_oConnection.zsmepmeb(2048);

            // A '+' line here is the server's error challenge; an empty reply lets it finish, and
            // ReadResponse then reads the tagged result.
            if (line[0] == '+')
            {
                SendRawData("");
                ReadResponse();
            }
            else if (line[0] == '*')
            {
                ReadResponse();
            }
            else
            {
                // Any other first line is passed to zwvtxldq.zysysunr with the current tag for
                // handling as a tagged completion.
                zwvtxldq.zysysunr(line, CurrentCmdID);
            }

        }

        private void AuthLogin()
        {
            String loginCmd;

            // A password that is non-empty and not already starting with '"' is quoted after
            // passing through zwvtxldu.zrnitpcq. Otherwise it is sent exactly as given. The user
            // name is never quoted.
            if ((m_oServer.Password.Length > 0) && (m_oServer.Password[0] != '"'))
                loginCmd = String.Format("LOGIN {0} \"{1}\"", m_oServer.User, zwvtxldu.zrnitpcq(m_oServer.Password));
            else
                loginCmd = String.Format("LOGIN {0} {1}", m_oServer.User, m_oServer.Password);
			
			SendCmd(loginCmd);
            ReadResponse();
        }

        private void CheckOkResponse()
        {
            // The line must start with "* OK", compared case-insensitively; "* BYE" or a tagged
            // line throws with "BAD".
            String curLine = m_oConnection.zsmepmeb(2048).ToString();

            if (curLine[0] == '*')
            {
                if (string.Compare(curLine, 0, "* OK", 0, "* OK".Length, true) == 0)
                {
                    return;
                }
            }

            throw (new MailServerException("BAD", curLine));
        }


        private void FetchHierarchyDelimiter()
        {
            // Try to fetch root
			SendCmd("LIST \"\" \"\"");	// view prefix as top level path ("")
			zwvtxlci[] lines = ReadResponse();
			// With no untagged line the default '/' stays in place.
			if (lines.Length == 0) return;

			{
				zwvtxldt parserR = new zwvtxldt(lines[0]);
				// Steps past the first tokens of the LIST line; the next value from zjdjyglc is
				// the delimiter string.
				parserR.zjdjyglb();
				parserR.zjdjyglc();
				parserR.zjdjygla();
				string hierarchySepString = (String)parserR.zjdjyglc().ztmkelqw;
				// Only its first character is kept; an empty value leaves the current delimiter
				// unchanged.
				if (hierarchySepString.Length > 0)
					m_HierarchySepDelim = hierarchySepString[0];				
			}
        }

		// ------------ copy a message from one folder to another
        public void imap_copy(MailInfo mailinfo, Imap4Folder f)
        {
            zbnibcen();
            zbnibcem();

            //uid copy
            SendCmd(String.Format("UID COPY {0} \"{1}\"",
                mailinfo.UIDL,
                zwvtxldu.zrnitpcq(f.ServerPath)
                ));

            ReadResponse();
        }

		// ------------ create new folder on the server
		public Imap4Folder imap_create(Imap4Folder oParentFolder, String strName)
		{			
            zbnibcen();

            // The parent's server path, the delimiter and the name transformed by
            // zwvtxldu.zrnitpcr are concatenated. For example, with '.' as the delimiter, parent
            // "INBOX" and name "Work" give "INBOX.Work". A null parent creates a top-level folder.
            String strPath = (oParentFolder != null) 
                ? String.Format("{0}{1}{2}", oParentFolder.ServerPath, m_HierarchySepDelim, zwvtxldu.zrnitpcr(strName) )
                : zwvtxldu.zrnitpcr(strName);

			SendCmd(String.Format("CREATE \"{0}\"",zwvtxldu.zrnitpcq(strPath)));

			ReadResponse();

			Imap4Folder newFolder = new Imap4Folder(strPath, m_HierarchySepDelim);

            // The new folder is added to the parent's zgbvkmul only after ReadResponse has
            // returned.
            if (oParentFolder != null) oParentFolder.zgbvkmul.Add(newFolder);
            
            return newFolder;
        }

		public void imap_delete(MailInfo oMail)
		{
			zbnibcen();

			// A message already marked deleted is skipped, unless _IMAP4UIDOnly is set, in which
			// case the STORE is sent again.
			if (oMail.Deleted && !m_oMailClient._IMAP4UIDOnly)
			{
				return;
			}

			// Delete a message	
			zbnibcem();

			// +FLAGS.SILENT adds \Deleted without asking the server to echo the new flags. Nothing
			// is expunged here.
			SendCmd(String.Format("UID STORE {0} +FLAGS.SILENT (\\Deleted)", oMail.UIDL));
			ReadResponse();

			// Local state is updated only after the server has completed the STORE.
			oMail.Deleted = true;
			oMail.Flags |= MailFlagsType.Deleted;
			oMail.IMAP4MailFlags = zbnibcel(oMail.IMAP4MailFlags, "\\Deleted", true);
		}
    }
