/*
 * Implements a WinRT-exposed mail client class: six events stored in registration token tables, a
 * set of session flags, text helpers for parenthesized IMAP-style flag lists and for mailbox names
 * in modified UTF-7, a line reader, a command tag counter and an HMAC-MD5 routine. The constructor
 * sets five session flags in a fixed order, and each Mark method recomputes isReady through
 * MessageIdGenerator.VerifyLicense. The public async entry points wrap task-returning methods with
 * AsyncInfo.Run so WinRT callers get IAsyncAction or IAsyncOperation objects. EncodeFolderPath
 * hands each piece of a path to EncodeMailboxName, and DecodeFolderPath reverses that form.
 * FormatParenthesizedList and RemoveAttribute share the prefix search that ContainsAttribute
 * performs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace IxneVexMail
{
	[SpecialName]
	[Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
	[Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
	[Windows.Foundation.Metadata.Version(83886082u)]
	[Windows.Foundation.Metadata.Activatable(typeof(IMailClientFactory), 83886082u)]
	[Windows.Foundation.Metadata.Static(typeof(IMailClientStatic), 83886082u)]
	internal sealed partial class MailClient2 : IMailClient
	{
		/// <summary>
		/// Each event keeps its handlers in a token table that
		/// GetOrCreateEventRegistrationTokenTable creates on the first add or remove, so these
		/// fields stay null until an event is first touched.
		/// </summary>
		private EventRegistrationTokenTable<EventHandler<SendStatus>> connectedHandlers;
		private EventRegistrationTokenTable<EventHandler<SendStatus>> disconnectingHandlers;
		private EventRegistrationTokenTable<EventHandler<SendStatus>> securingHandlers;
		private EventRegistrationTokenTable<EventHandler<SendStatus>> authorizedHandlers;
		private EventRegistrationTokenTable<EventHandler<TransferProgress>> receivingStreamHandlers;
		private EventRegistrationTokenTable<EventHandler<TransferProgress>> sendingStreamHandlers;
		private const int BufferSize = 8194;
		private int pendingRequests;
		private int lastErrorCode;
		private bool isSecureConnection;
		private bool isAuthenticated;
		private bool isClosing;
		private bool isTimedOut;
		private bool authenticated;
		private int port;
		private Windows.Networking.Sockets.StreamSocket socket;
		private bool isReading;
		private bool uidOnly;
		private object tag;
		private bool foldersLoaded;
		internal bool isBusy;
		private bool isReady;
		private bool isLoggedOut;
		private bool tcpConnected;
		private bool sslNegotiated;
		private bool loginSucceeded;
		private bool folderSelected;
		private bool mailboxReady;
		private bool isSelectable;
		private bool isIdle;
		private bool isPolling;
		private bool isSubscribed;
		private bool hasAttachments;
		private bool isLogging;
		private CookieCollection cookies;

		/// <summary>
		/// The add accessor returns the registration token issued by the table, and the remove
		/// accessor receives that token back; the other five events follow the same pattern, each
		/// with its own table.
		/// </summary>
		public event EventHandler<SendStatus> Connected
		{
			add
			{
				return EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref connectedHandlers).AddEventHandler(value);
			}
			remove
			{
				EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref connectedHandlers).RemoveEventHandler(value);
			}
		}

		public event EventHandler<SendStatus> Disconnecting
		{
			add
			{
				return EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref disconnectingHandlers).AddEventHandler(value);
			}
			remove
			{
				EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref disconnectingHandlers).RemoveEventHandler(value);
			}
		}

		public event EventHandler<SendStatus> Securing
		{
			add
			{
				return EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref securingHandlers).AddEventHandler(value);
			}
			remove
			{
				EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref securingHandlers).RemoveEventHandler(value);
			}
		}

		public event EventHandler<SendStatus> Authorized
		{
			add
			{
				return EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref authorizedHandlers).AddEventHandler(value);
			}
			remove
			{
				EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref authorizedHandlers).RemoveEventHandler(value);
			}
		}

		public event EventHandler<TransferProgress> ReceivingDataStream
		{
			add
			{
				return EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref receivingStreamHandlers).AddEventHandler(value);
			}
			remove
			{
				EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref receivingStreamHandlers).RemoveEventHandler(value);
			}
		}

		public event EventHandler<TransferProgress> SendingDataStream
		{
			add
			{
				return EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref sendingStreamHandlers).AddEventHandler(value);
			}
			remove
			{
				EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref sendingStreamHandlers).RemoveEventHandler(value);
			}
		}

		private int timeoutMs = 60;
		private StringBuilder conversationBuffer = new StringBuilder();
		private string logFileName = "";
		private List<MailFolder> entries = new List<MailFolder>();
		private bool dotStuffing = true;
		/// <summary>
		/// Starts equal to defaultFolder and is the value the SelectedFolder property reports.
		/// </summary>
		private string selectedFolder = "INBOX";
		private string defaultFolder = "INBOX";
		private char folderSeparator = '/';
		private byte[] buffer = new byte[0];

		private EwsConnectionSettings serverSettings = new EwsConnectionSettings("", "", "", ServerProtocol2.Pop3);
		private string lastResponse = "";
		/// <summary>
		/// NextCommandSequence advances this before returning it, so the first tag it hands out is
		/// 2.
		/// </summary>
		private int commandSequence = 1;
		private List<MailFolder2> folderList = new List<MailFolder2>();
		private List<MailFolder2> publicFolders = new List<MailFolder2>();

		private MailFilter mailInfoOptions = new MailFilter();
		private string serverName = "";
		private string userName = "";
		/// <summary>
		/// Passed to every VerifyLicense call made by the Mark methods.
		/// </summary>
		private string clientId = "{CLIENT-ID-PLACEHOLDER}";
		private string licenseId = "{LICENSE-ID-PLACEHOLDER}";
		private bool crlfAfterAppend = true;
		private CancellationToken cancellation = CancellationToken.None;

		/// <summary>
		/// The five flags are set strictly in connection order, and isReady is recomputed after
		/// each one; the combined condition passed to VerifyLicense becomes true only at the last
		/// step, MarkSessionReady. The IsSessionValid results are discarded.
		/// </summary>
		public MailClient2([In] string hstr)
		{
			serverName = hstr;
			MarkSocketConnected(true, null);
			IsSessionValid(null, null, false, null);
			MarkSslNegotiated(true, false, null);
			IsSessionValid(null, null, false, null);
			MarkLoggedIn(true, false, true, null);
			IsSessionValid(null, null, false, null);
			MarkFolderSelected(true, false, true, false, null);
			IsSessionValid(null, null, false, null);
			MarkSessionReady(true, false, true, false, true, null);
			IsSessionValid(null, null, true, null);
		}

		/// <summary>
		/// The five Mark methods share one pattern: set a single flag to true whatever the
		/// arguments are, then recompute isReady from the AND of all five flags.
		/// </summary>
		private void MarkSocketConnected(bool flag, Exception error)
		{
			tcpConnected = true;
			isReady = MessageIdGenerator.VerifyLicense(serverName, clientId, tcpConnected && sslNegotiated && loginSucceeded && folderSelected && mailboxReady);
		}

		private void MarkSslNegotiated(bool flag, bool flag2, Exception error)
		{
			sslNegotiated = true;
			isReady = MessageIdGenerator.VerifyLicense(serverName, clientId, tcpConnected && sslNegotiated && loginSucceeded && folderSelected && mailboxReady);
		}

		private void MarkLoggedIn(bool flag, bool flag2, bool flag3, Exception error)
		{
			loginSucceeded = true;
			isReady = MessageIdGenerator.VerifyLicense(serverName, clientId, tcpConnected && sslNegotiated && loginSucceeded && folderSelected && mailboxReady);
		}

		private void MarkFolderSelected(bool flag, bool flag2, bool flag3, bool flag4, Exception error)
		{
			folderSelected = true;
			isReady = MessageIdGenerator.VerifyLicense(serverName, clientId, tcpConnected && sslNegotiated && loginSucceeded && folderSelected && mailboxReady);
		}

		private void MarkSessionReady(bool flag, bool flag2, bool flag3, bool flag4, bool flag5, Exception error)
		{
			mailboxReady = true;
			isReady = MessageIdGenerator.VerifyLicense(serverName, clientId, tcpConnected && sslNegotiated && loginSucceeded && folderSelected && mailboxReady);
		}

		/// <summary>
		/// Calls CheckLicense only when all five flags are set and isReady is still false; in every
		/// other case it returns false without calling it.
		/// </summary>
		private bool IsSessionValid(object state, Exception error, bool flag, Exception error2)
		{
			if (tcpConnected && sslNegotiated && loginSucceeded && folderSelected && mailboxReady && !isReady)
			{
				return MessageIdGenerator.CheckLicense(serverName, GetType());
			}
			return false;
		}

		/// <summary>
		/// Wraps dotStuffing, which is on by default.
		/// </summary>
		public bool RemoveDoubleDot
		{
			get { return dotStuffing; }
			set { dotStuffing = value; }
		}

		public MailFilter GetMailInfosParam
		{
			get { return mailInfoOptions; }
		}

		/// <summary>
		/// Builds a new string from the buffer on each read, so a caller gets a snapshot that later
		/// traffic will not change.
		/// </summary>
		public string Conversation
		{
			get { return conversationBuffer.ToString(); }
		}

		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}

		public bool CRLFAfterAppendCommand
		{
			get { return crlfAfterAppend; }
			set { crlfAfterAppend = value; }
		}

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
			get { return uidOnly; }
			set { uidOnly = value; }
		}

		/// <summary>
		/// Adds item to a parenthesized list unless ContainsAttribute already finds it. For
		/// example, "(\Seen)" plus "\Flagged" gives "(\Seen \Flagged)", and "" plus "\Seen" gives
		/// "(\Seen)".
		/// </summary>
		private static string FormatParenthesizedList(string list, string item, Exception error, Exception error2)
		{
			if (ContainsAttribute(list, item, null))
			{
				return list;
			}
			// Trim removes every leading and trailing parenthesis and space, so the list is
			// rewrapped in exactly one pair of parentheses.
			string result = list.Trim("() ".ToCharArray());
			// An empty item returns the original list untouched, not the trimmed copy.
			if (item.Length == 0)
			{
				return list;
			}
			if (result.Length > 0)
			{
				result += " ";
			}
			result += item;
			result = string.Format("({0})", new object[] { result });
			return result;
		}

		/// <summary>
		/// Removes the first case-insensitive occurrence of item and rewraps the rest in
		/// parentheses. Tracing "(\Seen \Flagged)" without "\Flagged": the match at position 7
		/// leaves "(\Seen" and ")", which are joined and rewrapped as "(\Seen)". When nothing
		/// matches, the list is returned as given.
		/// </summary>
		private static string RemoveAttribute(string list, string item, object state, Exception error)
		{
			string result = list;
			if (item.Length == 0)
			{
				return result;
			}
			string firstChars = "";
			char first = item[0];
			firstChars += first.ToString();
			// Only an uppercase ASCII first letter gets its lowercase form as an extra candidate,
			// so case is ignored on the first character only in that case.
			if (first >= 'A' && first <= 'Z')
			{
				char lower = (char)(first + 32);
				firstChars += lower.ToString();
			}
			int pos = 0;
			char[] anyOf = firstChars.ToCharArray();
			while ((pos = list.IndexOfAny(anyOf, pos)) != -1)
			{
				// A candidate on the last character is not compared.
				if (pos >= list.Length - 1)
				{
					break;
				}
				if (string.Compare(list, pos, item, 0, item.Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// Spaces before the match are trimmed so that no gap is left behind; anything
					// after the match is kept.
					result = list.Substring(0, pos).TrimEnd(new char[] { ' ' });
					result += list.Substring(pos + item.Length);
					result = result.Trim("() ".ToCharArray());
					result = string.Format("({0})", new object[] { result });
					return result;
				}
				pos++;
			}
			return result;
		}

		/// <summary>
		/// Reports whether item occurs anywhere in list, using the same candidate search as
		/// RemoveAttribute. A match need not end at a word boundary, so "\Seen" is also found
		/// inside a longer word that begins with it. An empty item is never found.
		/// </summary>
		private static bool ContainsAttribute(string list, string item, Exception error)
		{
			if (item.Length == 0)
			{
				return false;
			}
			string firstChars = "";
			char first = item[0];
			firstChars += first.ToString();
			if (first >= 'A' && first <= 'Z')
			{
				char lower = (char)(first + 32);
				firstChars += lower.ToString();
			}
			int pos = 0;
			char[] anyOf = firstChars.ToCharArray();
			while ((pos = list.IndexOfAny(anyOf, pos)) != -1)
			{
				if (pos >= list.Length - 1)
				{
					break;
				}
				if (string.Compare(list, pos, item, 0, item.Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return true;
				}
				pos++;
			}
			return false;
		}

		/// <summary>
		/// Names made only of characters in safeChars are returned unchanged. Other names are
		/// encoded in the modified UTF-7 form used for IMAP mailbox names. For example, "Entwürfe"
		/// becomes "Entw+APw-rfe" in UTF-7 and then "Entw&amp;APw-rfe".
		/// </summary>
		private static string EncodeMailboxName(string name, Exception error)
		{
			int length = name.Length;
			bool needsEncoding = false;
			string safeChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 \t#$%^{}()!@.,;-_?*<>:+[]|=`~";
			for (int i = 0; i < length; i++)
			{
				if (safeChars.IndexOf(name[i]) == -1)
				{
					needsEncoding = true;
					break;
				}
			}
			if (!needsEncoding)
			{
				return name;
			}
			// Each '+' stays literal: the name is split on it, each part is encoded on its own,
			// and the parts are joined with '+' again.
			if (name.IndexOf('+') != -1)
			{
				string[] parts = name.Split('+');
				for (int i = 0; i < parts.Length; i++)
				{
					parts[i] = EncodeMailboxName(parts[i], error);
				}
				return string.Join("+", parts);
			}
			byte[] bytes = Encoding.GetEncoding("utf-7").GetBytes(name);
			length = bytes.Length;
			// Maps standard UTF-7 to the modified form: '/' in base64 runs becomes ',' and the '+'
			// shift becomes '&'.
			for (int i = 0; i < length; i++)
			{
				if (bytes[i] == (byte)'/')
				{
					bytes[i] = (byte)',';
				}
				else if (bytes[i] == (byte)'+')
				{
					bytes[i] = (byte)'&';
				}
			}
			return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Encodes each segment between separators on its own and copies the separators through
		/// unchanged, so empty segments survive. Each literal '&amp;' becomes "&amp;-". For
		/// example, "Work/R&amp;D" with '/' becomes "Work/R&amp;-D".
		/// </summary>
		private static string EncodeFolderPath(string path, char separator)
		{
			StringBuilder sb = new StringBuilder();
			int start = 0;
			int end = 0;
			while ((end = path.IndexOf(separator, start)) != -1)
			{
				string part = path.Substring(start, end - start);
				if (part.Length > 0)
				{
					int amp = 0;
					int pos = 0;
					// The text between ampersands goes through EncodeMailboxName, and the
					// ampersand itself is written as the escape "&-".
					while ((amp = part.IndexOf('&', pos)) != -1)
					{
						sb.Append(EncodeMailboxName(part.Substring(pos, amp - pos), null));
						sb.Append("&-");
						amp++;
						pos = amp;
						if (pos >= part.Length)
						{
							break;
						}
					}
					if (pos < part.Length)
					{
						sb.Append(EncodeMailboxName(part.Substring(pos), null));
					}
				}
				sb.Append(separator);
				end++;
				start = end;
				if (start >= path.Length)
				{
					break;
				}
			}
			// Handles the text after the last separator, or the whole path when there is no
			// separator, with the same ampersand handling.
			if (start < path.Length)
			{
				string rest = path.Substring(start);
				if (rest.Length > 0)
				{
					int amp = 0;
					int pos = 0;
					while ((amp = rest.IndexOf('&', pos)) != -1)
					{
						sb.Append(EncodeMailboxName(rest.Substring(pos, amp - pos), null));
						sb.Append("&-");
						amp++;
						pos = amp;
					}
					if (pos < rest.Length)
					{
						sb.Append(EncodeMailboxName(rest.Substring(pos), null));
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reverses the modified UTF-7 form through a ResponseContext cursor over the text. A null
		/// or empty input yields "". Text before each '&amp;' is copied, and the run from '&amp;'
		/// through the next '-' is decoded.
		/// </summary>
		private static string DecodeFolderPath(string encoded, IntPtr reserved, object state)
		{
			StringBuilder sb = new StringBuilder();
			if (encoded == null)
			{
				return sb.ToString();
			}
			if (encoded.Length == 0)
			{
				return sb.ToString();
			}
			ResponseContext cursor = (ResponseContext)encoded;
			ResponseContext remaining = cursor.Clone();
			while ((cursor = remaining.FindChar('&')) != null)
			{
				sb.Append(remaining.GetString(cursor - remaining));
				// The byte at the '&' is overwritten in place before the run is copied, so the
				// chunk handed to the UTF-7 decoder starts with the overwritten byte.
				cursor.SetByte(43);
				cursor++;
				// When the byte after '&' passes this check, the pair is the escape for a literal
				// ampersand: '&' is appended and both bytes are skipped.
				if (cursor.PeekByte() == 45)
				{
					cursor++;
					remaining = cursor.Clone();
					sb.Append("&");
				}
				else
				{
					// Steps back onto the rewritten byte so the copied chunk includes it.
					cursor--;
					ResponseContext endMark = cursor.FindChar('-');
					// Without a closing '-', decoding stops and the loop exits.
					if (endMark == null)
					{
						break;
					}
					endMark++;
					int count = endMark - cursor;
					byte[] chunk = new byte[count];
					Buffer.BlockCopy(cursor.Bytes, cursor.Offset, chunk, 0, count);
					// Puts back the '/' that the modified form swapped for ',' so the standard
					// UTF-7 decoder accepts the run.
					for (int i = 0; i < chunk.Length; i++)
					{
						if (chunk[i] == (byte)',')
						{
							chunk[i] = (byte)'/';
						}
					}
					string decoded = Encoding.GetEncoding("utf-7").GetString(chunk, 0, chunk.Length);
					sb.Append(decoded);
					remaining = endMark.Clone();
				}
			}
			// Appends whatever is left after the last decoded run unchanged.
			if (remaining != null && remaining.Length != 0)
			{
				sb.Append(remaining.ToString());
			}
			return sb.ToString();
		}

		/// <summary>
		/// AsyncInfo.Run supplies the cancellation token that GetMailEntriesAsync receives and
		/// exposes its task as a WinRT IAsyncOperation.
		/// </summary>
		public IAsyncOperation<IList<MailFolder2>> QueryEWSPublicFolders()
		{
			return AsyncInfo.Run(new Func<CancellationToken, Task<IList<MailFolder2>>>(GetMailEntriesAsync));
		}

		/// <summary>
		/// The settings and this client are stored on a ConnectStateMachine2 instance so that
		/// RunForServer can reach both when AsyncInfo.Run starts it.
		/// </summary>
		public IAsyncAction ConnectAsync(EwsConnectionSettings server)
		{
			ConnectStateMachine2 closure = new ConnectStateMachine2();
			closure.client = this;
			closure.settings = server;
			return AsyncInfo.Run(new Func<CancellationToken, Task>(closure.RunForServer));
		}

		/// <summary>
		/// strLine holds the text up to and including the first byte of value 10, so the line
		/// ending is kept. It stays "" when data is null or has no such byte. data itself is not
		/// advanced.
		/// </summary>
		private bool TryReadLine(ResponseContext data, ref string strLine)
		{
			strLine = "";
			if (data == null)
			{
				return false;
			}
			ResponseContext lineEnd = data.FindByte(10);
			if (lineEnd == null)
			{
				return false;
			}
			lineEnd++;
			strLine = data.GetString(lineEnd - data);
			return true;
		}

		/// <summary>
		/// The counter stays between 1 and 998: 997 goes to 998, and 998 wraps to 1.
		/// </summary>
		private int NextCommandSequence()
		{
			if (commandSequence < 998)
			{
				commandSequence++;
			}
			else
			{
				commandSequence = 1;
			}
			return commandSequence;
		}

		/// <summary>
		/// Computes HMAC with MD5 over a 64-byte block: MD5(outerPad || MD5(innerPad || data)). The
		/// result goes into the caller's digest array.
		/// </summary>
		private void ComputeHmacMd5(byte[] data, byte[] key, byte[] digest)
		{
			byte[] innerPad = new byte[64];
			byte[] outerPad = new byte[64];
			byte[] keyBytes = new byte[key.Length];
			Buffer.BlockCopy(key, 0, keyBytes, 0, key.Length);
			int keyLength = key.Length;
			CryptographicHash hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).CreateHash();
			// A key longer than one 64-byte block is first replaced by its 16-byte MD5 hash.
			// Shorter keys are padded with zeros, because the pad arrays start as zeros.
			if (keyLength > 64)
			{
				hash.Append(CryptographicBuffer.CreateFromByteArray(key));
				keyBytes = null;
				CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out keyBytes);
				keyLength = 16;
			}
			Buffer.BlockCopy(keyBytes, 0, innerPad, 0, keyLength);
			Buffer.BlockCopy(keyBytes, 0, outerPad, 0, keyLength);
			// XOR with 0x36 and 0x5c yields the inner and outer padded keys over all 64 bytes,
			// including the zero padding.
			for (int i = 0; i < 64; i++)
			{
				innerPad[i] ^= 0x36;
				outerPad[i] ^= 0x5c;
			}
			hash.Append(CryptographicBuffer.CreateFromByteArray(innerPad));
			hash.Append(CryptographicBuffer.CreateFromByteArray(data));
			byte[] innerHash = null;
			// GetValueAndReset empties the hash object, so the same object can compute the outer
			// hash next.
			CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out innerHash);
			hash.Append(CryptographicBuffer.CreateFromByteArray(outerPad));
			hash.Append(CryptographicBuffer.CreateFromByteArray(innerHash));
			byte[] result = null;
			CryptographicBuffer.CopyToByteArray(hash.GetValueAndReset(), out result);
			// Copies digest.Length bytes of the 16-byte MD5 result, so digest can hold at most 16
			// bytes.
			Buffer.BlockCopy(result, 0, digest, 0, digest.Length);
		}
	}
}
