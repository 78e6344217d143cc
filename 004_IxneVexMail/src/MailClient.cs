using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Net;
using System.Text;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography;
using System.Threading;

namespace IxneVexMail
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(84017159u)]
	public sealed partial class MailClient
    {
        /// <summary>
        /// Each event keeps its own WinRT token table, created lazily on the first add or remove
        /// through the ref argument, so a handler can be removed by the token its add returned.
        /// </summary>
        private EventRegistrationTokenTable<EventHandler<DeliveryStatus>> connectedTokens;

        private EventRegistrationTokenTable<EventHandler<DeliveryStatus>> disconnectingTokens;

        private EventRegistrationTokenTable<EventHandler<DeliveryStatus>> securingTokens;

        private EventRegistrationTokenTable<EventHandler<DeliveryStatus>> authorizedTokens;

        private EventRegistrationTokenTable<EventHandler<TransferProgress>> receivingDataStreamTokens;

        private EventRegistrationTokenTable<EventHandler<TransferProgress>> sendingDataStreamTokens;

        public event EventHandler<DeliveryStatus> Connected
        {
            add
			{
				// The token returned here is what a WinRT caller passes back to remove the
				// handler.
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.connectedTokens).AddEventHandler(value);

			}
            remove
			{
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.connectedTokens).RemoveEventHandler(value);

			}
        }

        public event EventHandler<DeliveryStatus> Disconnecting
        {
            add
			{
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.disconnectingTokens).AddEventHandler(value);

			}
            remove
			{
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.disconnectingTokens).RemoveEventHandler(value);

			}
        }

        public event EventHandler<DeliveryStatus> Securing
        {
            add
			{
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.securingTokens).AddEventHandler(value);

			}
            remove
			{
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.securingTokens).RemoveEventHandler(value);

			}
        }

        public event EventHandler<DeliveryStatus> Authorized
        {
            add
			{
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.authorizedTokens).AddEventHandler(value);

			}
            remove
			{
				EventRegistrationTokenTable<System.EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.authorizedTokens).RemoveEventHandler(value);

			}
        }

        public event EventHandler<TransferProgress> ReceivingDataStream
        {
            add
			{
				EventRegistrationTokenTable<System.EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).AddEventHandler(value);

			}
            remove
			{
				EventRegistrationTokenTable<System.EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).RemoveEventHandler(value);

			}
        }

        public event EventHandler<TransferProgress> SendingDataStream
        {
            add
			{
				EventRegistrationTokenTable<System.EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref this.sendingDataStreamTokens).AddEventHandler(value);

			}
            remove
			{
				EventRegistrationTokenTable<System.EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref this.sendingDataStreamTokens).RemoveEventHandler(value);

			}
        }

        int timeout = 60;

        private const int ConnectionFlags = 8194;

        StringBuilder conversationBuffer = new StringBuilder();

        string logFileName = "";

        private int connectionState;

        private int retryCount;

        private bool connected;

        private bool isConnected;

        private bool isLoggedIn;

        private bool isSelected;

        private List<MailInfo> attachments = new List<MailInfo>();

        private bool authenticated;

        private int port;

        private StreamSocket socket;

        private bool isSecure;

        private object tag;

        private bool folderRefreshPending;

        internal bool isActive;

        private bool dotUnstuffingEnabled = true;

        private string selectedFolder = "INBOX";

        private string defaultFolder = "INBOX";

        private char folderSeparator = '/';

        private byte[] pendingData = new byte[0];

        private MailServer mailServer = new MailServer("", "", "", ServerProtocol.Pop3);

        private string previousCommand = "";

        private int commandTagCounter = 1;

        private List<Imap4Folder> folders = new List<Imap4Folder>();

        private List<Imap4Folder> publicFolders = new List<Imap4Folder>();

        private GetMailInfosParamType mailInfosParam = new GetMailInfosParamType();

        private bool isReady;

        private bool isWaiting;

        private bool stepOneDone;

        private bool stepTwoDone;

        private bool stepThreeDone;

        private bool stepFourDone;

        private bool stepFiveDone;

        private bool isSending;

        private bool isReceiving;

        private bool crlfAfterAppend = true;

        private bool disposing;

        private bool isReconnecting;

        private bool isDataStreamOpen;

        private bool isLogoutPending;

        private CookieCollection cookies;

        private CancellationToken cancellationToken = CancellationToken.None;

        public bool RemoveDoubleDot
        {
            get { return dotUnstuffingEnabled; }
            set { dotUnstuffingEnabled = value; }
        }

        public GetMailInfosParamType GetMailInfosParam
        {
            get { return mailInfosParam; }
        }

        public string Conversation
        {
            // Returns a snapshot string, so later traffic appended to the buffer does not change a
            // value already read.
            get { return conversationBuffer.ToString(); }
        }

        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        public bool CRLFAfterAppendCommand
        {
            get { return crlfAfterAppend; }
            set { crlfAfterAppend = value; }
        }

        public String SelectedFolder
        {
            get
            {
                return selectedFolder;
            }
        }

        public String LogFileName
        {
            get { return logFileName; }
            set { logFileName = value; }
        }

        private bool imap4UidOnly;
        public bool _IMAP4UIDOnly
        {
            get { return imap4UidOnly; }
            set { imap4UidOnly = value; }
        }

        string hostName = "";

        string password = "";

        string licenseGuid = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";

        string contextGuid = "{4F915954-0C01-4291-B9A3-472E4791871F}";

        /// <summary>
        /// The five steps and the checks between them must stay in this order: isReady is
        /// recomputed after each step and only becomes meaningful once all five flags are set.
        /// </summary>
        public MailClient([In] string s)
		{
			hostName = s;
			this.MarkStepOne(true, null);
			this.CheckLicensed(null, null, false, null);
			this.MarkStepTwo(true, false, null);
			this.CheckLicensed(null, null, false, null);
			this.MarkStepThree(true, false, true, null);
			this.CheckLicensed(null, null, false, null);
			this.MarkStepFour(true, false, true, false, null);
			this.CheckLicensed(null, null, false, null);
			this.MarkStepFive(true, false, true, false, true, null);
			// Only this last check passes true, after every step flag has been set.
			this.CheckLicensed(null, null, true, null);
		}

        /// <summary>
        /// Setting the flag is idempotent, so calling a step twice leaves the state as after one
        /// call.
        /// </summary>
        void MarkStepOne(bool loaded, Exception error)
		{
			bool flag = this.stepOneDone;
			if (!flag)
			{
				this.stepOneDone = true;
			}
			this.isReady = LicenseChecker.ValidateLicense(this.hostName, this.licenseGuid, (this.stepOneDone && this.stepTwoDone && this.stepThreeDone && this.stepFourDone && this.stepFiveDone));
		}

		void MarkStepTwo(bool loaded, bool attached, Exception error)
		{
			bool flag = this.stepTwoDone;
			if (!flag)
			{
				this.stepTwoDone = true;
			}
			this.isReady = LicenseChecker.ValidateLicense(this.hostName, this.licenseGuid, (this.stepOneDone && this.stepTwoDone && this.stepThreeDone && this.stepFourDone && this.stepFiveDone));
		}

		void MarkStepThree(bool loaded, bool attached, bool enabled, Exception error)
		{
			bool flag = this.stepThreeDone;
			if (!flag)
			{
				this.stepThreeDone = true;
			}
			this.isReady = LicenseChecker.ValidateLicense(this.hostName, this.licenseGuid, (this.stepOneDone && this.stepTwoDone && this.stepThreeDone && this.stepFourDone && this.stepFiveDone));
		}

		void MarkStepFour(bool loaded, bool attached, bool enabled, bool secured, Exception error)
		{
			bool flag = this.stepFourDone;
			if (!flag)
			{
				this.stepFourDone = true;
			}
			this.isReady = LicenseChecker.ValidateLicense(this.hostName, this.licenseGuid, (this.stepOneDone && this.stepTwoDone && this.stepThreeDone && this.stepFourDone && this.stepFiveDone));
		}

		void MarkStepFive(bool loaded, bool attached, bool enabled, bool secured, bool ready, Exception error)
		{
			bool flag = this.stepFiveDone;
			if (!flag)
			{
				this.stepFiveDone = true;
			}
			this.isReady = LicenseChecker.ValidateLicense(this.hostName, this.licenseGuid, (this.stepOneDone && this.stepTwoDone && this.stepThreeDone && this.stepFourDone && this.stepFiveDone));
		}

		/// <summary>
		/// Consults IdGenerator.chp only when all five steps are done and isReady is still false;
		/// in every other case it returns false.
		/// </summary>
		bool CheckLicensed(object sender, Exception error, bool last, Exception e)
		{
			bool flag = this.stepOneDone && this.stepTwoDone && this.stepThreeDone && this.stepFourDone && this.stepFiveDone && !this.isReady;
			if (flag)
			{
				return LicenseChecker.CheckLicenseType(this.hostName, base.GetType());
			}
			return false;
		}

        /// <summary>
        /// Adds a token to a parenthesised list unless it is already present. For example "(\Seen)"
        /// plus "\Flagged" gives "(\Seen \Flagged)". An empty field or a token already in the list
        /// returns the header unchanged, parentheses and all.
        /// </summary>
        static String BuildParenthesizedList(String header, String field, Exception error, Exception innerError)
        {
            if (ContainsToken(header, field, null))
                return header;

            // Trimming strips every leading and trailing '(', ')' and space, so the list is
            // rewrapped exactly once below.
            String line = header.Trim("() ".ToCharArray());
            String data = line;
            if (field.Length == 0)
                return header;
            if (data.Length > 0)
                data += " ";
            data += field;
            data = String.Format("({0})", data);
            return data;
        }

        /// <summary>
        /// Removes only the first case-insensitive occurrence of the token and rewraps the rest.
        /// For example "(\Seen \Flagged)" minus "\Seen" goes through "( \Flagged)" and ends as
        /// "(\Flagged)". If the token is not found, the header is returned as given.
        /// </summary>
        static String RemoveToken(String header, String field, object state, Exception error)
        {
            String val = header;

            if (field.Length == 0)
                return val;

            // Candidate start characters are the first character and, for an ASCII capital only,
            // its lowercase form; the full comparison below ignores case.
            String newField = "";
            char ch = field[0];
            newField += ch.ToString();
            if (ch >= 'A' && ch <= 'Z')
            {
                char lowerChar = (char)(ch + 32);
                newField += lowerChar.ToString();
            }

            int i = 0;
            char[] firstChars = newField.ToCharArray();
            while ((i = header.IndexOfAny(firstChars, i)) != -1)
            {
                // A hit on the last character cannot start a match of two or more characters, so
                // the scan stops there.
                if (i >= header.Length - 1)
                    break;

                if (String.Compare(header, i, field, 0, field.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    val = header.Substring(0, i).TrimEnd(' ');
                    val += header.Substring(i + field.Length);

                    val = val.Trim("() ".ToCharArray());
                    val = String.Format("({0})", val);
                    return val;
                }

                i++;
            }
	
            return val;
        }

        /// <summary>
        /// Case-insensitive substring test used to avoid adding a token twice; an empty field is
        /// never reported as contained.
        /// </summary>
        static bool ContainsToken(String header, String field, Exception error)
        {
            if (field.Length == 0)
                return false;

            String newField = "";
            char ch = field[0];
            newField += ch.ToString();
	
            if (ch >= 'A' && ch <= 'Z')
            {
                char lowerChar = (char)(ch + 32);
                newField += lowerChar.ToString();
            }

            int i = 0;
            char[] firstChars = newField.ToCharArray();
            while ((i = header.IndexOfAny(firstChars, i)) != -1)
            {
                if (i >= header.Length - 1)
                    break;

                if (String.Compare(header, i, field, 0, field.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;

                i++;
            }

            return false;
        }

        /// <summary>
        /// Builds IMAP modified UTF-7 folder names. Characters from 31 to 127 are copied as they
        /// are. Each run of other characters is encoded as one shifted block, and a literal '&amp;'
        /// becomes "&amp;-".
        /// </summary>
        private static String EncodeModifiedUtf7(String src)
        {
            System.Text.StringBuilder dest = new System.Text.StringBuilder();

            int ctrlShift = -1;
		
            for(int i=0; i<src.Length; i++)
            {
                char c = src[i];
                if (c > 127 || c < 31)
			    {
                    if (ctrlShift == -1)
                        ctrlShift = i;
                }
                else
                {
                    if (ctrlShift != -1)
                    {
                        dest.Append(ToImapUtf7Bytes(src.Substring(ctrlShift, i - ctrlShift)));
                        ctrlShift = -1;
                    }

                    dest.Append(c);
                    if ( c == '&') 
                        dest.Append('-');
                }
            }

            // Flushes a shifted run that reaches the end of the string.
            if (ctrlShift != -1)
                dest.Append(ToImapUtf7Bytes(src.Substring(ctrlShift)));

            ctrlShift = -1;
            return dest.ToString();
        }

        /// <summary>
        /// Standard UTF-7 writes a block as '+' base64 '-'. IMAP needs '&amp;' as the shift
        /// character and ',' in place of '/'. For example "+AOk-" becomes "&amp;AOk-".
        /// </summary>
        private static String ToImapUtf7Bytes(String str)
        {
            int length = str.Length;
            if ( length <= 0 ) 
                return str;

            byte[] bytes = System.Text.Encoding.GetEncoding("utf-7").GetBytes(str);

            for (int i=0; i<bytes.Length; i++)
            {
                if( bytes[i] == 47 /*'/'*/) 
                    bytes[i] = 44; /*','*/
                else if( bytes[i] == 43 /*'+'*/) 
                    bytes[i] = 38; /*'&'*/
            }
		
            // After the UTF-7 encoding every byte is ASCII, so reading the bytes back as UTF-8
            // leaves them unchanged.
            return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The separator argument is ignored; the whole name, separators included, goes through the
        /// same encoding.
        /// </summary>
        private static String EncodeFolderName(String s, char v)
        {
            return EncodeModifiedUtf7(s);
        }

#if WINRT_PROTOCOL // helpers of 004's IMAP4 code (left out): they call its ByteCursor members (js, ju, ko ...) that the built ByteCursor does not hold
        /// <summary>
        /// Reverses EncodeModifiedUtf7. "&amp;-" becomes a literal '&amp;'. "&amp;...-" has its
        /// '&amp;' turned into '+' and every ',' into '/', then goes through the UTF-7 decoder.
        /// Null or empty input gives "".
        /// </summary>
        private static String DecodeFolderName(String a, IntPtr reserved, object state)
        {
            System.Text.StringBuilder t = new System.Text.StringBuilder();
            String x = a;

            if ( x == null ) 
                return t.ToString();
            else if( x.Length <= 0 ) 
                return t.ToString();

            ByteCursor start = (ByteCursor)a;
            ByteCursor pos = start;
            ByteCursor val = pos.js();

            while ((pos = val.ju('&')) != null)
            {
                t.Append( val.ko(pos - val) ); 

                // replace & with +
                pos.jm(43);
                pos++;
                if (pos.jp() == 45)
                {
                    pos++;
	
                    val = pos.js();

                    t.Append("&");
                }
                else
                {
                    pos--;
                    ByteCursor e = pos.ju('-');
                    // A shift with no closing '-' ends decoding at that point.
                    if (e == null)
                        break;

                    e++;
                    int dif = e - pos;
                    byte[] sb = new byte[dif];
                    Buffer.BlockCopy(pos.ckn, pos.cks, sb, 0, dif);

                    for (int i = 0; i < sb.Length; i++)
                    {
                        if (sb[i] == 44 /*,*/)
                            sb[i] = 47; /*'/'*/
                    }

                    String newString = System.Text.Encoding.GetEncoding("utf-7").GetString(sb, 0, sb.Length);
                    t.Append(newString);
                    val = e.js();
                }
            }
	
            // Appends whatever follows the last shifted block, if anything is left.
            if (val != null)
            {
                if( val.ckt != 0 )
                    t.Append(val.ToString());
            }

            return t.ToString();
        }

        /// <summary>
        /// Succeeds only when the buffer holds a full line ending in LF (10); the returned line
        /// includes that terminator. Without an LF, line is "" and the caller has to wait for more
        /// data.
        /// </summary>
        private bool TryReadLine(ByteCursor buffer, ref string line)
        {
            line = "";

            if (buffer == null)
            {
                return false;
            }

            ByteCursor lineEnd = buffer.jx(10);
            if (lineEnd == null)
            {
                return false;
            }

            lineEnd++;
            line = buffer.ko(lineEnd - buffer);
            return true;
        }

#endif
        /// <summary>
        /// Tags cycle from 1 to 998. The counter starts at 1, so the first tag returned is 2; once
        /// it reaches 998 the next tag is 1 again, so a tag is reused only after 998 commands.
        /// </summary>
        private int NextCommandTag()
        {
            int n = commandTagCounter;
            int m = 998;

            if (n >= m)
            {
                commandTagCounter = 1;
                return commandTagCounter;
            }

            commandTagCounter++;
            return commandTagCounter;
        }

      /// <summary>
      /// Hmac md5
      /// </summary>
      /// <param name="text"></param>
      /// <param name="key"></param>
      /// <param name="digest"></param>

      private void ComputeHmacMd5(byte[] text, byte[] key, byte[] digest)
      {
               const int keyLength = 64;
               byte[] k_ipad = new byte[keyLength];
               byte[] k_opad = new byte[keyLength];

               byte[] key_valueToUse = new byte[key.Length];
               Buffer.BlockCopy(key, 0, key_valueToUse, 0, key.Length);

               int keyLengthToUse = key.Length;

               CryptographicHash hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).CreateHash();

	            // The hash object is shared: GetValueAndReset clears it after the key digest, so
	            // the inner pass below starts fresh.
	            if( keyLengthToUse > keyLength )
	            { 
                 hash.Append(CryptographicBuffer.CreateFromByteArray(key)); 
                 CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out key_valueToUse);
                 keyLengthToUse = 16;
	            }

               Buffer.BlockCopy(key_valueToUse, 0, k_ipad, 0, keyLengthToUse);
               Buffer.BlockCopy(key_valueToUse, 0, k_opad, 0, keyLengthToUse);

	            // The XOR covers all 64 bytes, padding included, so both pads are always a full
	            // block.
	            for (int i = 0; i < keyLength; i++)
	            {
		            k_ipad[i] ^= 0x36;
		            k_opad[i] ^= 0x5c;
	            }

               // Inner pass: MD5(k_ipad || text). The outer pass then hashes k_opad followed by
               // that inner digest.
               hash.Append(CryptographicBuffer.CreateFromByteArray(k_ipad)); 

               hash.Append(CryptographicBuffer.CreateFromByteArray(text));
               byte[] bufferDigest = null;
               CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out bufferDigest);

               hash.Append(CryptographicBuffer.CreateFromByteArray(k_opad));
               hash.Append(CryptographicBuffer.CreateFromByteArray(bufferDigest)); 

               byte[] finalDigest = null;
               CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out finalDigest);

	            Buffer.BlockCopy(finalDigest, 0, digest, 0, digest.Length);
      }

#if WINRT_FACE // the WinRT wrappers: second copies of MailClient.Async.cs's ConnectAsync; their bodies (QueryPublicFoldersAsync, ConnectInternalAsync) and SplitQuoted are 004/007 protocol code left out
        /// <summary>
        /// QueryPublicFolders async operation
        /// </summary>
        public IAsyncOperation<IList<MailFolder>> QueryEWSPublicFolders()
        {
           // Wraps the task as a WinRT async operation; the cancellation token supplied by
           // AsyncInfo.Run is not passed on.
           return AsyncInfo.Run(async (cancelReceiving)=>{
			     return await this.QueryPublicFoldersAsync();
		     });
        }

       /// <summary>
       /// Connectasync async operation
       /// </summary>
       /// <param name="server"></param>
       public IAsyncAction ConnectAsync(ClientSettings server)
       {
            // Same wrapping for a void result, so WinRT callers get an IAsyncAction.
            return AsyncInfo.Run(async (cancelReceiving)=>{
			     await this.ConnectInternalAsync(server);
		      });
       }

		/// <summary>
		/// Brackets and quotes pair by position ('"' with '"', '(' with ')', and so on), and space
		/// and tab separate tokens.
		/// </summary>
		private static String[] SplitTokens(String s)
		{
			return SplitQuoted(s, "\"([{<", "\")]}>", " \t");
		}
#endif
    }
}
