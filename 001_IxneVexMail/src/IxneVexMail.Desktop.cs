/*
 * Implements a WinRT-activatable mail client class that keeps its connection, session and folder
 * state in fields and exposes WinRT events through per-event registration token tables. Its
 * asynchronous work (connecting, logging in, authenticating, disconnecting, querying public
 * folders) starts by seeding an operation struct or object with this instance and running it. The
 * constructor stores the registration code, then walks five check steps, each of which recomputes
 * the license flag. Static helpers edit parenthesized, space-separated lists and convert mailbox
 * names to and from modified UTF-7. A line reader splits received bytes at LF, a counter supplies
 * command tags, and an HMAC-MD5 routine builds keyed digests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace IxneVexMail
{
    /// <summary>
    /// presents a mail client.It supports POP3 and IMAP4 protocols.
    /// </summary>
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.Version(84017159)]
    [Windows.Foundation.Metadata.ActivatableAttribute(typeof(IMailClientFactory), 84017159)]
    [Windows.Foundation.Metadata.StaticAttribute(typeof(IMailClientStatic), 84017159)]
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Each token table is created lazily by its event's add or remove accessor, so it stays
        /// null until a handler is first registered or removed.
        /// </summary>
        private EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>> connectedTokens;
        private EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>> disconnectingTokens;
        private EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>> securingTokens;
        private EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>> authorizedTokens;
        private EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>> receivingDataStreamTokens;
        private EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>> sendingDataStreamTokens;
        private const int SocketOptions = 8194;
        private int bufferSize;
        private int retryCount;
        private bool isAuthenticated;
        private bool isAuthenticated2;
        private bool isSecure;
        private bool isBusy;
        private bool isDisposed;
        private int lastResponseCode;
        private StreamSocket socket;
        private bool isFolderSelected;
        private bool imap4UidOnly;
        private object tag;
        private bool isCommandPending;
        internal bool isReady;
        private bool isLicensed;
        private bool isStarted;
        /// <summary>
        /// These five flags start false and are each set once by their Mark method; every Mark call
        /// passes the conjunction of all five to LicenseChecker.Check.
        /// </summary>
        private bool isAccountChecked;
        private bool isServerChecked;
        private bool isPortChecked;
        private bool isSecureChecked;
        private bool isCredentialsChecked;
        private bool isLoggedIn;
        private bool isSelectPending;
        private bool isFetching;
        private bool isSending;
        private bool isLogoutPending;
        private bool isClosed;
        private System.Net.CookieCollection cookies;

        private int connectTimeout = 60;
        /// <summary>
        /// Holds the text exposed through Conversation; the getter builds a new string from it on
        /// each read.
        /// </summary>
        private StringBuilder conversationBuilder = new StringBuilder();
        private string logFileName = "";
        private List<MailInfo> mailAddresses = new List<MailInfo>();
        private bool removeDoubleDot = true;
        /// <summary>
        /// Starts as INBOX, so SelectedFolder has a value before any folder change.
        /// </summary>
        private string selectedFolder = "INBOX";
        private string defaultFolder = "INBOX";
        private char folderDelimiter = '/';
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        private byte[] buffer = new byte[0];
        /// <summary>
        /// Starts with three empty strings and the Pop3 protocol.
        /// </summary>
        private AccountSettings connectionSettings = new AccountSettings("", "", "", ServerProtocol2.Pop3);
        private string lastCommand = "";
        /// <summary>
        /// Starts at 1, so the first NextCommandTag call returns 2.
        /// </summary>
        private int commandCounter = 1;
        private List<MailFolder> pendingMailInfos = new List<MailFolder>();
        private List<MailFolder> mailInfoCache = new List<MailFolder>();
        private FetchOptions fetchOptions = new FetchOptions();
        private string licenseKey = "";
        private string hostName = "";
        /// <summary>
        /// Passed to LicenseChecker.Check by every Mark method.
        /// </summary>
        private string productGuid = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";
        private string secondaryGuid = "{4F915954-0C01-4291-B9A3-472E4791871F}";
        private bool crlfAfterAppend = true;
        private CancellationToken cancellationToken = CancellationToken.None;

        /// <summary>
        /// Triggers when connected to server
        /// </summary>
        public event EventHandler<ConnectionEventArgs> Connected
        {
            // GetOrCreateEventRegistrationTokenTable fills connectedTokens on first use;
            // AddEventHandler returns the token a WinRT caller hands back later to remove the
            // handler.
            add
            {
                return EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref connectedTokens).AddEventHandler(value);
            }
            remove
            {
                // Removal by delegate goes through the same table, which is created here too if no
                // handler was ever added.
                EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref connectedTokens).RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Triggers when disconnecting server
        /// </summary>
        public event EventHandler<ConnectionEventArgs> Disconnecting
        {
            // Same lazy table pattern as Connected, backed by disconnectingTokens.
            add
            {
                return EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref disconnectingTokens).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref disconnectingTokens).RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Triggers when securing connection
        /// </summary>
        public event EventHandler<ConnectionEventArgs> Securing
        {
            add
            {
                return EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref securingTokens).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref securingTokens).RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Triggers when authorizing user
        /// </summary>
        public event EventHandler<ConnectionEventArgs> Authorized
        {
            add
            {
                return EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref authorizedTokens).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref authorizedTokens).RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Triggers when receiving data
        /// </summary>
        public event EventHandler<DataStreamEventArgs> ReceivingDataStream
        {
            // Same lazy table pattern, backed by receivingDataStreamTokens.
            add
            {
                return EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref receivingDataStreamTokens).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref receivingDataStreamTokens).RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Triggers when sending data
        /// </summary>
        public event EventHandler<DataStreamEventArgs> SendingDataStream
        {
            add
            {
                return EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref sendingDataStreamTokens).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref sendingDataStreamTokens).RemoveEventHandler(value);
            }
        }

        #region MailClient Methods

        /// <summary>
        /// Create a mail client object to read mail from mail server.
        /// </summary>
        /// <param name="config">registration code.</param>
        public MailClient2([In] string config)
        {
            // The registration code has to be stored first because every Mark call below passes it
            // to LicenseChecker.Check.
            licenseKey = config;
            // Each Mark call sets its own flag and recomputes isLicensed, so each later call
            // overwrites the previous result; only the fifth call, after all five flags are true,
            // passes true as the third argument to LicenseChecker.Check.
            MarkAccountChecked(true, null);
            // The result is discarded; between steps at least one flag is still false, so this
            // returns false before reaching LicenseChecker.Verify.
            IsReadyToConnect(null, null, false, null);
            MarkServerChecked(true, false, null);
            IsReadyToConnect(null, null, false, null);
            MarkPortChecked(true, false, true, null);
            IsReadyToConnect(null, null, false, null);
            MarkSecureChecked(true, false, true, false, null);
            IsReadyToConnect(null, null, false, null);
            MarkCredentialsChecked(true, false, true, false, true, null);
            // With all five flags now set, only isLicensed decides whether this call goes on to
            // LicenseChecker.Verify; the result is not kept.
            IsReadyToConnect(null, null, true, null);
        }

        /// <summary>
        /// Query EWS public folders 
        /// </summary>
        /// <returns>returns a collection of EWS public folders </returns>
        public IAsyncOperation<IList<MailFolder>> QueryEWSPublicFolders()
        {
            // AsyncInfo.Run hands QueryEWSPublicFoldersImpl a CancellationToken tied to the
            // returned IAsyncOperation, so a caller's Cancel on that operation reaches the
            // implementation.
            return AsyncInfo.Run<IList<MailFolder>>(QueryEWSPublicFoldersImpl);
        }

        /// <summary>
        /// Connect to mail server
        /// </summary>
        public IAsyncAction ConnectAsync(AccountSettings server)
        {
            // A separate operation object carries this client and the server settings into
            // ConnectAsyncImpl, which AsyncInfo.Run invokes with the cancellation token of the
            // returned IAsyncAction.
            var operation = new ConnectOperation();
            operation.Client = this;
            operation.Server = server;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(operation.ConnectAsyncImpl));
        }

        #endregion

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool RemoveDoubleDot
        {
            get { return removeDoubleDot; }
            set { removeDoubleDot = value; }
        }

        /// <summary>
        /// Returns the client's own FetchOptions instance, so changes made through it alter the
        /// options this client holds.
        /// </summary>
        public FetchOptions GetMailInfosParam
        {
            get { return fetchOptions; }
        }

        /// <summary>
        /// Each read copies the whole accumulated text into a new string.
        /// </summary>
        public string Conversation
        {
            get { return conversationBuilder.ToString(); }
        }

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool CRLFAfterAppendCommand
        {
            get { return crlfAfterAppend; }
            set { crlfAfterAppend = value; }
        }

        /// <summary>
        /// Read-only here; starts as INBOX.
        /// </summary>
        public string SelectedFolder
        {
            get { return selectedFolder; }
        }

        public string LogFileName
        {
            get { return logFileName; }
            set { logFileName = value; }
        }

        public bool _IMAP4UIDOnly
        {
            get { return imap4UidOnly; }
            set { imap4UidOnly = value; }
        }

        /// <summary>
        /// The flag only ever goes from false to true, and isLicensed is recomputed on every call
        /// from the current state of all five flags, so its value depends on the order of the Mark
        /// calls (see the constructor).
        /// </summary>
        private void MarkAccountChecked(bool reserved1, Exception reserved2)
        {
            if (!isAccountChecked)
                isAccountChecked = true;
            isLicensed = LicenseChecker.Check(licenseKey, productGuid, isAccountChecked && isServerChecked && isPortChecked && isSecureChecked && isCredentialsChecked);
        }

        /// <summary>
        /// Same pattern as MarkAccountChecked, for isServerChecked.
        /// </summary>
        private void MarkServerChecked(bool reserved1, bool reserved2, Exception reserved3)
        {
            if (!isServerChecked)
                isServerChecked = true;
            isLicensed = LicenseChecker.Check(licenseKey, productGuid, isAccountChecked && isServerChecked && isPortChecked && isSecureChecked && isCredentialsChecked);
        }

        /// <summary>
        /// Same pattern as MarkAccountChecked, for isPortChecked.
        /// </summary>
        private void MarkPortChecked(bool reserved1, bool reserved2, bool reserved3, Exception reserved4)
        {
            if (!isPortChecked)
                isPortChecked = true;
            isLicensed = LicenseChecker.Check(licenseKey, productGuid, isAccountChecked && isServerChecked && isPortChecked && isSecureChecked && isCredentialsChecked);
        }

        private void MarkSecureChecked(bool reserved1, bool reserved2, bool reserved3, bool reserved4, Exception reserved5)
        {
            if (!isSecureChecked)
                isSecureChecked = true;
            isLicensed = LicenseChecker.Check(licenseKey, productGuid, isAccountChecked && isServerChecked && isPortChecked && isSecureChecked && isCredentialsChecked);
        }

        private void MarkCredentialsChecked(bool reserved1, bool reserved2, bool reserved3, bool reserved4, bool reserved5, Exception reserved6)
        {
            if (!isCredentialsChecked)
                isCredentialsChecked = true;
            isLicensed = LicenseChecker.Check(licenseKey, productGuid, isAccountChecked && isServerChecked && isPortChecked && isSecureChecked && isCredentialsChecked);
        }

        /// <summary>
        /// Returns false while any of the five flags is unset or isLicensed is true; otherwise
        /// returns LicenseChecker.Verify for the registration code and this object's runtime type.
        /// </summary>
        private bool IsReadyToConnect(object reserved1, Exception reserved2, bool reserved3, Exception reserved4)
        {
            if (!isAccountChecked || !isServerChecked || !isPortChecked || !isSecureChecked || !isCredentialsChecked || isLicensed)
                return false;
            return LicenseChecker.Verify(licenseKey, GetType());
        }

        /// <summary>
        /// Adds item to a parenthesized, space-separated list only if ContainsListItem doesn't
        /// already find it. Example: list "(\Seen)" and item "\Flagged" trim to "\Seen", gain "
        /// \Flagged" and become "(\Seen \Flagged)"; an empty list with "\Seen" gives "(\Seen)".
        /// </summary>
        private static string NormalizeParentheses(string list, string item, Exception reserved1, Exception reserved2)
        {
            if (ContainsListItem(list, item, null))
                return list;

            // Trim strips any run of '(', ')' and spaces from both ends, so the result is wrapped
            // in exactly one pair of parentheses.
            string result = list.Trim("() ".ToCharArray());
            // An empty item returns the list exactly as given, without re-wrapping.
            if (item.Length == 0)
                return list;

            if (result.Length > 0)
                result += " ";
            result += item;
            return string.Format("({0})", result);
        }

        /// <summary>
        /// Removes the first case-insensitive occurrence of item and re-wraps what is left.
        /// Example: removing "\Flagged" from "(\Seen \Flagged)" finds index 7, keeps "(\Seen" after
        /// TrimEnd, appends the ")" that followed the item, trims to "\Seen" and returns "(\Seen)".
        /// With no match, the list comes back unchanged and unwrapped.
        /// </summary>
        private static string RemoveListItem(string list, string item, object reserved1, Exception reserved2)
        {
            string result = list;
            if (item.Length == 0)
                return result;

            // Candidate start characters are the item's first character plus, for A to Z, its
            // lowercase form, so IndexOfAny can jump straight to possible match positions.
            string firstChars = "";
            char first = item[0];
            firstChars += first.ToString();
            if (first >= 'A' && first <= 'Z')
            {
                char lower = (char)(first + 32);
                firstChars += lower.ToString();
            }

            int index = 0;
            char[] anyOf = firstChars.ToCharArray();
            while ((index = list.IndexOfAny(anyOf, index)) != -1)
            {
                // Scanning stops when a candidate falls on the list's last character.
                if (index >= list.Length - 1)
                    break;
                if (string.Compare(list, index, item, 0, item.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Trailing spaces before the match are dropped so the separator in front of
                    // the removed item goes with it.
                    result = list.Substring(0, index).TrimEnd(' ');
                    result += list.Substring(index + item.Length);
                    result = result.Trim("() ".ToCharArray());
                    result = string.Format("({0})", result);
                    return result;
                }
                // Stepping one past a failed candidate makes IndexOfAny resume after it instead of
                // finding it again.
                index++;
            }
            return result;
        }

        /// <summary>
        /// Uses the same candidate scan as RemoveListItem but only reports whether a match exists.
        /// string.Compare with a length fails when fewer than item.Length characters remain.
        /// Matches are substring matches, not whole tokens, so "(\Seen2)" contains "\Seen".
        /// </summary>
        private static bool ContainsListItem(string list, string item, Exception reserved)
        {
            if (item.Length == 0)
                return false;

            string firstChars = "";
            char first = item[0];
            firstChars += first.ToString();
            if (first >= 'A' && first <= 'Z')
            {
                char lower = (char)(first + 32);
                firstChars += lower.ToString();
            }

            int index = 0;
            char[] anyOf = firstChars.ToCharArray();
            while ((index = list.IndexOfAny(anyOf, index)) != -1)
            {
                if (index >= list.Length - 1)
                    return false;
                if (string.Compare(list, index, item, 0, item.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
                index++;
            }
            return false;
        }

        /// <summary>
        /// Builds the modified UTF-7 form of a mailbox name. Runs of characters below 31 or above
        /// 127 are collected and passed to EncodeUtf7Segment, every other character is copied, and
        /// '&amp;' is written as "&amp;-". Example: "a&amp;b" becomes "a&amp;-b".
        /// </summary>
        private static string EncodeModifiedUtf7(string text)
        {
            StringBuilder builder = new StringBuilder();
            int start = -1;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c < 31 || c > 127)
                {
                    // start is the first index of the current run, or -1 when no run is open.
                    if (start == -1)
                        start = i;
                    continue;
                }

                // A copied character closes any open run, so the encoded run is written first to
                // keep the characters in order.
                if (start != -1)
                {
                    builder.Append(EncodeUtf7Segment(text.Substring(start, i - start)));
                    start = -1;
                }
                builder.Append(c);
                if (c == '&')
                    builder.Append('-');
            }

            // A run that reaches the end of the text is flushed here.
            if (start != -1)
                builder.Append(EncodeUtf7Segment(text.Substring(start)));

            return builder.ToString();
        }

        /// <summary>
        /// Encodes with the platform UTF-7 encoding, then rewrites the bytes: each 47 ('/') becomes
        /// 44 (',') and each 43 ('+') becomes 38 ('&amp;'). The bytes are ASCII, so reading them
        /// back as UTF-8 gives the same characters.
        /// </summary>
        private static string EncodeUtf7Segment(string text)
        {
            if (text.Length == 0)
                return text;

            byte[] bytes = Encoding.GetEncoding("utf-7").GetBytes(text);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 47)
                    bytes[i] = 44;
                else if (bytes[i] == 43)
                    bytes[i] = 38;
            }
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Encodes the whole name, delimiters included, without splitting it on delimiter.
        /// </summary>
        private static string EncodeMailboxName(string name, char delimiter)
        {
            return EncodeModifiedUtf7(name);
        }

        /// <summary>
        /// Reverses the modified UTF-7 form. Text outside '&amp;' sequences is copied, "&amp;-"
        /// becomes '&amp;', and each other "&amp;...-" run is turned back into a standard UTF-7 run
        /// and decoded. A null or empty name gives an empty string.
        /// </summary>
        private static string DecodeModifiedUtf7(string name, nint reserved1, object reserved2)
        {
            StringBuilder builder = new StringBuilder();
            if (name == null)
                return builder.ToString();
            if (name.Length == 0)
                return builder.ToString();

            // start tracks the first byte not yet appended, and cursor the next '&' found from it.
            ByteCursor cursor = (ByteCursor)name;
            ByteCursor start = cursor.Clone();
            while ((cursor = start.IndexOfChar('&')) != null)
            {
                // The distance cursor - start is the number of bytes before the '&', which are
                // copied unchanged.
                builder.Append(start.ReadString(cursor - start));
                // The '&' is overwritten in the cursor's buffer with '+' (43) so the bytes copied
                // below begin a standard UTF-7 run.
                cursor.SetCurrent(43);
                cursor++;
                // A '-' (45) right after it is the "&-" escape for a literal '&'; scanning resumes
                // after the '-'.
                if (cursor.Peek() == 45)
                {
                    cursor++;
                    start = cursor.Clone();
                    builder.Append("&");
                }
                else
                {
                    // Steps back onto the '+' so the copied run includes it; end is then moved
                    // past the closing '-' so that is included too.
                    cursor--;
                    ByteCursor end = cursor.IndexOfChar('-');
                    // With no closing '-' the loop stops and the text after start is handled
                    // below.
                    if (end == null)
                        break;
                    end++;
                    int length = end - cursor;
                    byte[] bytes = new byte[length];
                    Buffer.BlockCopy(cursor.Buffer, cursor.Position, bytes, 0, length);
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // ',' (44) goes back to '/' (47) before the standard UTF-7 decoder sees
                        // the bytes.
                        if (bytes[i] == 44)
                            bytes[i] = 47;
                    }
                    string decoded = Encoding.GetEncoding("utf-7").GetString(bytes, 0, bytes.Length);
                    builder.Append(decoded);
                    start = end.Clone();
                }
            }

            // Appends whatever follows the last processed sequence, unless the cursor sits on a
            // zero byte.
            if (start != null && start.Current != 0)
                builder.Append(start.ToString());

            return builder.ToString();
        }

        /// <summary>
        /// Seeds a PublicFoldersOperation with this client and state -1; Start runs it on the
        /// calling thread until its first pending await, and the returned builder task completes
        /// with the folder list.
        /// </summary>
        private Task<IList<MailFolder>> GetPublicFoldersAsync()
        {
            PublicFoldersOperation operation = default;
            operation.Builder = AsyncTaskMethodBuilder<IList<MailFolder>>.Create();
            operation.Client = this;
            operation.State = -1;
            operation.Builder.Start(ref operation);
            return operation.Builder.Task;
        }

        /// <summary>
        /// Same start pattern, running a ConnectCoreOperation with this client and the given
        /// settings.
        /// </summary>
        private Task ConnectCoreAsync(AccountSettings server)
        {
            ConnectCoreOperation operation = default;
            operation.Builder = AsyncTaskMethodBuilder.Create();
            operation.Client = this;
            operation.Config = server;
            operation.State = -1;
            operation.Builder.Start(ref operation);
            return operation.Builder.Task;
        }

        /// <summary>
        /// Same start pattern for a DisconnectOperation that carries only this client.
        /// </summary>
        private Task DisconnectAsync(object reserved1, Exception reserved2, Exception reserved3, Exception reserved4)
        {
            DisconnectOperation operation = default;
            operation.Builder = AsyncTaskMethodBuilder.Create();
            operation.Client = this;
            operation.State = -1;
            operation.Builder.Start(ref operation);
            return operation.Builder.Task;
        }

        /// <summary>
        /// Reads one line from data: finds the first LF (10), moves one past it and reads from
        /// data's position through the LF, so a line ending in CR LF keeps both characters. With
        /// null data or no LF, it returns false and line is empty.
        /// </summary>
        private bool TryReadToken(ByteCursor data, ref string line)
        {
            line = "";
            if (data == null)
                return false;

            ByteCursor end = data.IndexOfByte(10);
            if (end == null)
                return false;

            end++;
            line = data.ReadString(end - data);
            return true;
        }

        /// <summary>
        /// Produces tags in the cycle 2, 3, ..., 998, 1, 2: values below 998 step up, and 998 wraps
        /// to 1.
        /// </summary>
        private int NextCommandTag()
        {
            if (commandCounter < 998)
                commandCounter++;
            else
                commandCounter = 1;
            return commandCounter;
        }

        /// <summary>
        /// Same start pattern, running an AuthenticateStateMachine with this client and settings.
        /// </summary>
        private Task LoginAsync(AccountSettings server, Exception reserved)
        {
            AuthenticateStateMachine operation = default;
            operation.Builder = AsyncTaskMethodBuilder.Create();
            operation.Client = this;
            operation.Config = server;
            operation.State = -1;
            operation.Builder.Start(ref operation);
            return operation.Builder.Task;
        }

        private Task AuthenticateAsync(AccountSettings server, Exception reserved1, bool reserved2)
        {
            AuthenticateOperation operation = default;
            operation.Builder = AsyncTaskMethodBuilder.Create();
            operation.Client = this;
            operation.Config = server;
            operation.State = -1;
            operation.Builder.Start(ref operation);
            return operation.Builder.Task;
        }

        /// <summary>
        /// Same start pattern, running a CramMd5LoginStateMachine with this client and settings.
        /// </summary>
        private Task LogoutAsync3(AccountSettings server, Exception reserved1, Exception reserved2)
        {
            CramMd5LoginStateMachine operation = default;
            operation.Builder = AsyncTaskMethodBuilder.Create();
            operation.Client = this;
            operation.Config = server;
            operation.State = -1;
            operation.Builder.Start(ref operation);
            return operation.Builder.Task;
        }

        /// <summary>
        /// Computes HMAC-MD5 with a 64-byte block: the zero-padded key is XORed with 54 (0x36) for
        /// the inner pad and 92 (0x5C) for the outer pad, and the result is MD5(outer pad +
        /// MD5(inner pad + data)). digest.Length bytes of the 16-byte result go into the caller's
        /// array, so digest must be at most 16 bytes long.
        /// </summary>
        private void ComputeHmacMd5(byte[] data, byte[] key, byte[] digest)
        {
            byte[] innerPad = new byte[64];
            byte[] outerPad = new byte[64];
            // The key is copied so the pads can be built without touching the caller's array.
            byte[] keyBytes = new byte[key.Length];
            Buffer.BlockCopy(key, 0, keyBytes, 0, key.Length);
            int keyLength = key.Length;

            CryptographicHash hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).CreateHash();
            // Keys longer than 64 bytes are first replaced by their 16-byte MD5 value, as HMAC
            // requires; GetValueAndReset leaves the hash object empty for the inner pass.
            if (keyLength > 64)
            {
                hash.Append(CryptographicBuffer.CreateFromByteArray(key));
                keyBytes = null;
                CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out keyBytes);
                keyLength = 16;
            }

            // Only keyLength bytes are copied; the rest of each pad stays zero before the XOR,
            // which supplies HMAC's zero padding.
            Buffer.BlockCopy(keyBytes, 0, innerPad, 0, keyLength);
            Buffer.BlockCopy(keyBytes, 0, outerPad, 0, keyLength);
            for (int i = 0; i < 64; i++)
            {
                innerPad[i] ^= 54;
                outerPad[i] ^= 92;
            }

            hash.Append(CryptographicBuffer.CreateFromByteArray(innerPad));
            hash.Append(CryptographicBuffer.CreateFromByteArray(data));
            byte[] innerHash = null;
            // GetValueAndReset ends the inner pass and clears the state, so the outer pass starts
            // from an empty hash.
            CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out innerHash);

            hash.Append(CryptographicBuffer.CreateFromByteArray(outerPad));
            hash.Append(CryptographicBuffer.CreateFromByteArray(innerHash));
            byte[] result = null;
            CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out result);

            Buffer.BlockCopy(result, 0, digest, 0, digest.Length);
        }

        /// <summary>
        /// Same start pattern, running a ConnectionCheckStateMachine seeded with this client.
        /// </summary>
        private Task SendCommandAsync(Exception reserved1, string command, Exception reserved2)
        {
            ConnectionCheckStateMachine operation = default;
            operation.Builder = AsyncTaskMethodBuilder.Create();
            operation.Client = this;
            operation.State = -1;
            operation.Builder.Start(ref operation);
            return operation.Builder.Task;
        }

        /// <summary>
        /// Calls SplitValues with the opening characters double quote, '(', '[', '{', '&lt;',
        /// closing characters in the matching positions, and space or tab as separators.
        /// </summary>
        private static string[] SplitTokens(string text)
        {
            return SplitValues(text, "\"([{<", "\")]}>", " \t");
        }
    }
}
