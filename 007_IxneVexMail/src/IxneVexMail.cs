using System;
using System.IO;
using System.Text;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
	internal sealed partial class MailClient : ClientBase
	{
		private partial struct PostDataStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// Points reached during the post, each named for what has just finished; the loop in
			/// MoveNext runs steps until Done. Saved resume numbers map onto them: 0 to
			/// PostReadyLogged, 1 to StreamOpened, 2 and 3 to ChunkWritten, 4 to PostEndLogged, 5
			/// to GetReadyLogged, 6 to ResponseReceived, 7 to ResponseLogged, 8 to BytesRead and 9
			/// to TextLogged.
			/// </summary>
			private enum Step
			{
				Start,
				PostReadyLogged,
				StreamOpened,
				NextChunk,
				ChunkWritten,
				PostEnded,
				PostEndLogged,
				GetReadyLogged,
				ResponseReceived,
				ResponseLogged,
				BytesRead,
				TextLogged,
				Done
			}

			/// <summary>
			/// Runs once to start and again each time an awaited task completes. It resumes at the
			/// step recorded in state, runs steps until one must wait or all are done, then
			/// completes the builder with the response text or the exception.
			/// </summary>
			void IAsyncStateMachine.MoveNext()
			{
				// state is 0–9 while suspended at a particular await, -1 while running and -2 once
				// finished; any value outside 0–9 starts at Step.Start.
				int resumeState = state;
				MailClient client = owner;
				string result;

				try
				{
					try
					{
						// Only one awaiter is live at a time; the resume switch fills the one
						// whose GetResult the resumed step calls.
						TaskAwaiter awaiter = default(TaskAwaiter);
						TaskAwaiter<Stream> streamTask = default(TaskAwaiter<Stream>);
						TaskAwaiter<WebResponse> responseTask = default(TaskAwaiter<WebResponse>);
						TaskAwaiter<byte[]> bytesTask = default(TaskAwaiter<byte[]>);
						Step step;

						// Typed awaiters are moved out of their fields here and state is set back
						// to -1; untyped write awaiters go through TakeWriteAwaiter, which does
						// the same for writeAwaiter.
						switch (resumeState)
						{
							case 0:
								awaiter = TakeWriteAwaiter();
								step = Step.PostReadyLogged;
								break;
							case 1:
								streamTask = streamAwaiter;
								streamAwaiter = default(TaskAwaiter<Stream>);
								state = -1;
								step = Step.StreamOpened;
								break;
							case 2:
							// Both chunk-write suspensions resume at ChunkWritten, whether the
							// write used only the timeout token or the linked token.
							case 3:
								awaiter = TakeWriteAwaiter();
								step = Step.ChunkWritten;
								break;
							case 4:
								awaiter = TakeWriteAwaiter();
								step = Step.PostEndLogged;
								break;
							case 5:
								awaiter = TakeWriteAwaiter();
								step = Step.GetReadyLogged;
								break;
							case 6:
								responseTask = responseAwaiter;
								responseAwaiter = default(TaskAwaiter<WebResponse>);
								state = -1;
								step = Step.ResponseReceived;
								break;
							case 7:
								awaiter = TakeWriteAwaiter();
								step = Step.ResponseLogged;
								break;
							case 8:
								bytesTask = bytesAwaiter;
								bytesAwaiter = default(TaskAwaiter<byte[]>);
								state = -1;
								step = Step.BytesRead;
								break;
							case 9:
								awaiter = TakeWriteAwaiter();
								step = Step.TextLogged;
								break;
							default:
								step = Step.Start;
								break;
						}

						while (step != Step.Done)
						{
							switch (step)
							{
								case Step.Start:
								{
									request = WebRequest.Create(url) as HttpWebRequest;
									string userName = userAccount;
									string userPassword = password;
									string domain = "";
									// An account with a backslash is split at the first one, so
									// "x\y" gives domain "x" and user "y" and the three-argument
									// credential; without one the whole string is the user and the
									// domain stays empty.
									int pos = userName.IndexOf("\\");

									if (pos != -1)
									{
										domain = userName.Substring(0, pos);
										userName = userName.Substring(pos + 1);
									}

									if (domain.Length == 0)
									{
										request.Credentials = new NetworkCredential(userName, userPassword);
									}
									else
									{
										request.Credentials = new NetworkCredential(userName, userPassword, domain);
									}

									if (domain.Length == 0)
									{
										request.Credentials = new NetworkCredential(userName, userPassword);
									}
									else
									{
										request.Credentials = new NetworkCredential(userName, userPassword, domain);
									}

									// The body is sent as an XML POST.
									request.Method = "POST";
									request.ContentType = "text/xml";

									// The line is appended to the conversation before sending, so
									// it is kept even if SendLineAsync fails.
									client.conversationBuilder.Append("Ready to post data\r\n");

									awaiter = client.SendLineAsync("Ready to post data\r\n").GetAwaiter();
									// An already finished task continues synchronously in this
									// same call instead of suspending.
									if (!awaiter.IsCompleted)
									{
										// Saving the resume number and the awaiter before
										// registering the continuation lets the next MoveNext pick
										// up at PostReadyLogged; returning leaves the builder's
										// task pending.
										state = 0;
										writeAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									step = Step.PostReadyLogged;
									break;
								}
								case Step.PostReadyLogged:
									awaiter.GetResult();

									streamTask = request.GetRequestStreamAsync().GetAwaiter();
									if (!streamTask.IsCompleted)
									{
										state = 1;
										streamAwaiter = streamTask;
										builder.AwaitUnsafeOnCompleted(ref streamTask, ref this);
										return;
									}
									step = Step.StreamOpened;
									break;
								case Step.StreamOpened:
									requestStream = streamTask.GetResult();

									// Sets up the chunk loop. With a 20000-byte body and chunkSize
									// 8194 the writes are 8194, 8194 and then 3612 bytes; an empty
									// body leaves bytesRemaining at 0 and goes straight to
									// PostEnded.
									bodyOffset = 0;
									bytesRemaining = body.Length - bodyOffset;
									chunkSize = 8194;
									chunkLength = 0;
									step = Step.NextChunk;
									break;
								case Step.NextChunk:
									if (bytesRemaining > 0)
									{
										if (bytesRemaining > chunkSize)
										{
											chunkLength = chunkSize;
										}
										else
										{
											chunkLength = bytesRemaining;
										}

										// A new source per chunk makes the timeout apply to each
										// write separately. client.timeout is in seconds, so a
										// timeout of 30 gives each chunk 30000 ms.
										cancelSource = new CancellationTokenSource();

										try
										{
											cancelSource.CancelAfter(client.timeout * 1000);

											// With no caller token only the timeout token is used;
											// otherwise the linked token cancels the write when
											// either the caller or the timer fires.
											if (client.cancelToken == CancellationToken.None)
											{
												awaiter = requestStream.WriteAsync(body, bodyOffset, chunkLength, cancelSource.Token).GetAwaiter();

												if (!awaiter.IsCompleted)
												{
													state = 2;
													writeAwaiter = awaiter;
													builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
													return;
												}
											}
											else
											{
												CancellationTokenSource combinedCts = CancellationTokenSource.CreateLinkedTokenSource(client.cancelToken, cancelSource.Token);
												awaiter = requestStream.WriteAsync(body, bodyOffset, chunkLength, combinedCts.Token).GetAwaiter();

												if (!awaiter.IsCompleted)
												{
													state = 3;
													writeAwaiter = awaiter;
													builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
													return;
												}
											}
										}
										catch (TaskCanceledException)
										{
											// A cancelled write is turned into a plain Exception
											// whose message tells a timeout apart from caller
											// cancellation.
											throw CreateCancelException();
										}
										step = Step.ChunkWritten;
									}
									else
									{
										step = Step.PostEnded;
									}
									break;
								case Step.ChunkWritten:
									try
									{
										// GetResult rethrows a failure from a write that finished
										// asynchronously; cancellation is converted the same way
										// as on the synchronous path.
										awaiter.GetResult();
									}
									catch (TaskCanceledException)
									{
										throw CreateCancelException();
									}

									// The offset advances only after a write succeeds.
									// cancelSource is cleared so that the next chunk gets a fresh
									// timeout.
									bodyOffset += chunkLength;
									bytesRemaining -= chunkLength;
									cancelSource = null;
									step = Step.NextChunk;
									break;
								case Step.PostEnded:
									client.conversationBuilder.Append("End to post data\r\n");

									awaiter = client.SendLineAsync("End to post data\r\n").GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 4;
										writeAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									step = Step.PostEndLogged;
									break;
								case Step.PostEndLogged:
									awaiter.GetResult();

									client.conversationBuilder.Append("Ready to get data\r\n");

									awaiter = client.SendLineAsync("Ready to get data\r\n").GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 5;
										writeAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									step = Step.GetReadyLogged;
									break;
								case Step.GetReadyLogged:
									awaiter.GetResult();

									// The response is requested only after the whole body has been
									// written and the end has been announced.
									responseTask = request.GetResponseAsync().GetAwaiter();
									if (!responseTask.IsCompleted)
									{
										state = 6;
										responseAwaiter = responseTask;
										builder.AwaitUnsafeOnCompleted(ref responseTask, ref this);
										return;
									}
									step = Step.ResponseReceived;
									break;
								case Step.ResponseReceived:
									response = responseTask.GetResult();

									client.conversationBuilder.Append("End to get data\r\n");
									awaiter = client.SendLineAsync("End to get data\r\n").GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 7;
										writeAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									step = Step.ResponseLogged;
									break;
								case Step.ResponseLogged:
									awaiter.GetResult();

									// The request stream is disposed only after the response has
									// arrived; the same field then holds the response stream for
									// reading.
									requestStream.Dispose();

									requestStream = response.GetResponseStream();

									bytesTask = client.ReadStreamAsync(requestStream, 0, mailInfo).GetAwaiter();
									if (!bytesTask.IsCompleted)
									{
										state = 8;
										bytesAwaiter = bytesTask;
										builder.AwaitUnsafeOnCompleted(ref bytesTask, ref this);
										return;
									}
									step = Step.BytesRead;
									break;
								case Step.BytesRead:
								{
									byte[] buffer = bytesTask.GetResult();
									// The whole returned buffer is decoded as UTF-8; this text is
									// logged, sent and becomes the task's result.
									responseText = Encoding.UTF8.GetString(buffer, 0, buffer.Length);

									client.conversationBuilder.Append(responseText);

									awaiter = client.SendLineAsync(responseText).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										state = 9;
										writeAwaiter = awaiter;
										builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
									step = Step.TextLogged;
									break;
								}
								case Step.TextLogged:
									awaiter.GetResult();
									step = Step.Done;
									break;
							}
						}

						// Reached only after Step.Done, so result is always the decoded response
						// text.
						result = responseText;
					}
					catch (Exception ex)
					{
						// Exceptions from any step, including converted cancellations, are
						// recorded in the conversation and rethrown to the outer handler, which
						// faults the task.
						client.conversationBuilder.Append(ex.ToString());
						throw ex;
					}
				}
				catch (Exception ex)
				{
					// -2 marks the machine finished before the builder's task is faulted.
					state = -2;
					builder.SetException(ex);
					return;
				}

				state = -2;
				builder.SetResult(result);
			}

			/// <summary>
			/// Shared by every resume of an untyped await: it returns the stored awaiter, clears
			/// the field and marks the machine running with -1.
			/// </summary>
			private TaskAwaiter TakeWriteAwaiter()
			{
				TaskAwaiter awaiter = writeAwaiter;
				writeAwaiter = default(TaskAwaiter);
				state = -1;
				return awaiter;
			}

			/// <summary>
			/// Looks at the current chunk's source, which is set for the whole time a chunk write
			/// is in flight. If its timer fired, the result is the timeout message; otherwise the
			/// cancellation came from the caller's token.
			/// </summary>
			private Exception CreateCancelException()
			{
				if (cancelSource.IsCancellationRequested)
				{
					return new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
				}

				return new Exception("Operation was cancelled!");
			}

			[System.Diagnostics.DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				// Hands the boxed machine to the builder so that later continuations run on that
				// copy.
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Each value is a separate bit, so the values can be OR-ed together.
		/// </summary>
		private enum MailFilter
		{
			None = 0,
			Read = 1,
			Write = 2,
			Closed = 4
		}
	}

	/// <summary>
	/// Message is fixed, whatever the exception was created with.
	/// </summary>
	internal sealed class CancelledOperationException : System.Exception
	{
		public CancelledOperationException()
        {
        }

		public override string Message {
			get {
				return "Operation was cancelled!";
			}
		}
	}

	/// <summary>
	/// Message and ErrorText both read strReason, so setting ErrorText also changes Message.
	/// Command reads and writes strAuth, and Hint reads and writes strServerLastResponse. The
	/// strings start empty, and Server is null until it is set.
	/// </summary>
	internal sealed class ServerException : System.Exception
	{
		private MailServer oServer;
		private string strAuth = "";
		private string strReason = "";
		private string strDesc = "";
		private string strServerLastResponse = "";

		public ServerException(string strAuth, string strReason)
		{
			this.strAuth = strAuth;
			this.strReason = strReason;
		}

		public string Command
		{
			get
			{
				return this.strAuth;
			}
			set
			{
				this.strAuth = value;
			}
		}

		public override string Message
		{
			get
			{
				return this.strReason;
			}
		}

		public string ErrorText
		{
			get
			{
				return this.strReason;
			}
			set
			{
				this.strReason = value;
			}
		}

		public string Detail
		{
			get
			{
				return this.strDesc;
			}
			set
			{
				this.strDesc = value;
			}
		}

		public MailServer Server
		{
			get
			{
				return this.oServer;
			}
			set
			{
				this.oServer = value;
			}
		}

		public string Hint
		{
			get
			{
				return this.strServerLastResponse;
			}
			set
			{
				this.strServerLastResponse = value;
			}
		}
	}

	/// <summary>
	/// Holds one HTTP exchange's data. completionEvent starts unsignaled and is exposed as the
	/// Completed wait handle. responseBuffer starts empty, and only its first bytesReceived bytes
	/// count as response data.
	/// </summary>
	internal class RequestState
    {
		public HttpWebResponse httpResponse;
		public HttpWebRequest httpRequest;

		public byte[] payload;
		public System.IO.Stream requestStream;
		public System.IO.Stream responseStream;
		protected internal System.Threading.ManualResetEvent completionEvent = new System.Threading.ManualResetEvent(false);
		public const int BufferSize = 8192;

		public byte[] responseBuffer = new byte[0];
		public int maxBufferSize = 16*1024;
		public int bytesReceived;
		protected internal System.Exception failure;
		public MailClient owner;
		public int transferred;
		public int pending;
		public MailInfo mailInfo;
		public bool headersSent;
		public bool bodyReceived;

		public RequestState(MailClient client, HttpWebRequest request, byte[] requestData)
		{
			this.httpRequest = request;
			this.payload = requestData;
			this.owner = client;
		}

		public System.Threading.WaitHandle Completed
		{
			get
			{
				return this.completionEvent;
			}
		}

		public string ResponseText
		{
			get
			{
				// Decodes only the first bytesReceived bytes, so spare capacity at the end of the
				// buffer is ignored; a null buffer gives "".
				if (responseBuffer != null)
				{
					return System.Text.Encoding.UTF8.GetString(responseBuffer, 0, bytesReceived);
				}
				return "";
			}
		}

		public byte[] ResponseBytes
		{
			get
			{
				// Returns a new array holding the valid prefix; when bytesReceived is 0 the result
				// is an empty array.
				byte[] bt = new byte[bytesReceived];

				System.Buffer.BlockCopy(responseBuffer, 0, bt, 0, bytesReceived);

				return bt;
			}
		}
	}

	/// <summary>
	/// Properties wrap the internal fields one to one. IMAP4MailFlags can only be read and starts
	/// as "()", and PR_ENTRYID stays null until it is set.
	/// </summary>
	internal sealed class MailInfo : MailInfoBase
	{
		internal int mailIndex;
		internal int mailSize;
		internal bool isRead;
		internal bool isDeleted;
		internal bool isPostItem;
		internal bool isEwsPublicFolder;
		internal byte[] entryId;
		// POP3 UIDL
		internal string uidlValue = "";
		internal string imap4Flags = "()";
		// Change Key
		internal string changeKeyValue = "";
		internal string envelopeText = "";

		public string ChangeKey
		{
			get
			{
				return this.changeKeyValue;
			}
			set
			{
				this.changeKeyValue = value;
			}
		}

		public bool Read
		{
			get
			{
				return this.isRead;
			}
			set
			{
				this.isRead = value;
			}
		}

		public bool PostItem
		{
			get
			{
				return this.isPostItem;
			}
			set
			{
				this.isPostItem = value;
			}
		}

		public bool EWSPublicFolder
		{
			get
			{
				return this.isEwsPublicFolder;
			}
			set
			{
				this.isEwsPublicFolder = value;
			}
		}

		public bool Deleted
		{
			get
			{
				return this.isDeleted;
			}
			set
			{
				this.isDeleted = value;
			}
		}

		public string UIDL
		{
			get
			{
				return this.uidlValue;
			}
			set
			{
				this.uidlValue = value;
			}
		}

		public int Index
		{
			get
			{
				return this.mailIndex;
			}
			set
			{
				this.mailIndex = value;
			}
		}

		public int Size
		{
			get
			{
				return this.mailSize;
			}
			set
			{
				this.mailSize = value;
			}
		}

		public string IMAP4MailFlags
		{
			get
			{
				return this.imap4Flags;
			}
		}

		public string Envelope
		{
			get
			{
				return this.envelopeText;
			}
			set
			{
				this.envelopeText = value;
			}
		}

		public byte[] PR_ENTRYID
		{
			get
			{
				return this.entryId;
			}
			set
			{
				this.entryId = value;
			}
		}
	}

	// Serach condition
	internal sealed class DateRange : DateRangeBase
	{
		/// <summary>
		/// Set only when a setter receives a value that differs from the current one; nothing here
		/// clears it, but MailInfosParam.ValueChanged's setter does. The bounds default to the
		/// extreme DateTimeOffset values.
		/// </summary>
		internal bool changed;
		// Since 
		private DateTimeOffset _Since = DateTimeOffset.MinValue;
		public DateTimeOffset SINCE
		{
			get
			{
				return _Since;
			}
			set
			{
				if (_Since != value)
				{
					_Since = value;
					changed = true;
				}
			}
		}
		//Before
		private DateTimeOffset _Before = DateTimeOffset.MaxValue;

		public DateTimeOffset BEFORE
		{
			get
			{
				return _Before;
			}
			set
			{
				if (_Before != value)
				{
					_Before = value;
					changed = true;
				}
			}
		}
	}

	internal sealed class MailInfosParam : MailQueryBase
	{
		private bool bValueChanged;

		/// <summary>
		/// Reports a change if either this object's flag or its date range's flag is set; the
		/// setter writes both, so assigning false clears both.
		/// </summary>
		public bool ValueChanged
        {
			get
			{
				if (this.bValueChanged) return true;
				return this.range.changed;
			}
			set
			{
				this.bValueChanged = value;
				this.range.changed = value;
			}
        }

		private FetchFilter fetchOption = FetchFilter.All;
		public FetchFilter GetMailInfosOptions
        {
			get
            {
				return this.fetchOption;
            }
			set
			{
				if (this.fetchOption != value)
				{
					this.fetchOption = value;
					bValueChanged = true;
				}
			}
        }

		private string strSeqRange = "1:*";
		public string SeqRange
		{
			set
			{
				// The comparison ignores case, so changing "abc" to "ABC" keeps the old value and
				// leaves the flag unset.
				if (string.Compare(strSeqRange, value, StringComparison.OrdinalIgnoreCase) != 0)
				{
					strSeqRange = value;
					bValueChanged = true;
				}
			}
			get
			{
				return this.strSeqRange;
			}
		}

		private string strUIDRange = "1:*"; 
		public string UIDRange
		{
			set
			{
				if (string.Compare(strUIDRange, value, StringComparison.OrdinalIgnoreCase) != 0)
				{
					strUIDRange = value;
					bValueChanged = true;
				}
			}
			get
			{
				return this.strUIDRange;
			}
		}

		private string strSubjectContains = ""; 
		public string SubjectContains
		{
			set
			{
				if (string.Compare(strSubjectContains, value, StringComparison.OrdinalIgnoreCase) != 0)
				{
					strSubjectContains = value;
					bValueChanged = true;
				}
			}
			get
			{
				return this.strSubjectContains;
			}
		}

		private string strSenderContains = "";
		public string SenderContains
		{
			set
			{
				if (string.Compare(strSenderContains, value, StringComparison.OrdinalIgnoreCase) != 0)
				{
					strSenderContains = value;
					bValueChanged = true;
				}
			}
			get
			{
				return this.strSenderContains;
			}
		}

		private DateRange range = new DateRange();
		public DateRange DateRange
		{
			get
			{
				return range;
			} 
		}

		/// <summary>
		/// Restores every default and replaces the date range with a new object, so a DateRange
		/// reference taken earlier no longer affects this query. The flag is then set, so
		/// ValueChanged reports true.
		/// </summary>
		public void Reset()
        {
			this.fetchOption = FetchFilter.All;
			this.strSeqRange = "1:*";
			this.strUIDRange = "1:*";
			this.strSubjectContains = "";
			this.strSenderContains = "";
			this.range = new DateRange();
			this.bValueChanged = true;
		}
    }

	internal sealed class MailServer : ServerSettingsBase
	{
		private bool bSSLConnection = false;
		private AuthType authType;
		private ProtocolType protocol;

		private SslMode sslType;
		private ProxyType proxyProtocol = ProxyType.Socks5;

		private string strServer = "";
		private int iPort = 110;
		private string strUid = "";
		private string strPassword = "";
		private string strProxy = "";
		private int iProxyPort = 1080;
		private string strProxyUser = "";
		private string strProxyPassword = "";
		private string strAlias = "";

		public MailServer([In] string szServer, [In] string szUid, [In] string szPassword, [In] ProtocolType Protocol)
		{
			this.strServer = szServer;
			this.strUid = szUid;
			this.strPassword = szPassword;
			this.protocol = Protocol;
			// POP3 defaults to port 110, and any other protocol to 143.
			if (this.protocol == ProtocolType.Pop3)
			{
				this.iPort = 110;
				return;
			}
			this.iPort = 143;
		}

		public MailServer([In] string szServer, [In] string szUid, [In] string szPassword, [In] bool bSsl, [In] AuthType eAuthType, [In] ProtocolType Protocol)
		{
			this.strServer = szServer;
			this.strUid = szUid;
			this.strPassword = szPassword;
			this.bSSLConnection = bSsl;
			this.authType = eAuthType;
			this.protocol = Protocol;
			// Plain defaults are 110 for POP3 and 143 otherwise; with SSL they become 995 and 993.
			this.iPort = ((this.protocol == ProtocolType.Pop3) ? 110 : 143);
			if (this.bSSLConnection)
			{
				this.iPort = ((this.protocol == ProtocolType.Pop3) ? 995 : 993);
			}
		}

		// Socks proxy server
		public string SocksProxyServer
		{
			get
			{
				return this.strProxy;
			}
			set
			{
				// A null assignment is stored as an empty string.
				this.strProxy = ((value != null) ? value : "");
			}
		}

		// Socks proxy user
		public string SocksProxyUser
		{
			get
			{
				return this.strProxyUser;
			}
			set
			{
				this.strProxyUser = ((value != null) ? value : "");
			}
		}

		// Socks proxy password
		public string SocksProxyPassword
		{
			get
			{
				return this.strProxyPassword;
			}
			set
			{
				this.strProxyPassword = ((value != null) ? value : "");
			}
		}

		// SSL connection type
		public SslMode SSLType
		{
			get
			{
				return this.sslType;
			}
			set
			{
				this.sslType = value;
			}
		}

		// Proxy connection type
		public ProxyType ProxyProtocol
		{
			get
			{
				return this.proxyProtocol;
			}
			set
			{
				this.proxyProtocol = value;
			}
		}

		// Socks proxy port
		public int SocksProxyPort
		{
			get
			{
				return this.iProxyPort;
			}
			set
			{
				this.iProxyPort = value;
			}
		}

		// Email server address
		public string Server
		{
			get
			{
				return this.strServer;
			}
			set
			{
				this.strServer = ((value != null) ? value : "");
			}
		}

		// POP3/IMAP4 User
		public string User
		{
			get
			{
				return this.strUid;
			}
			set
			{
				this.strUid = ((value != null) ? value : "");
			}
		}

		// Email Alias
		public string Alias
		{
			get
			{
				return this.strAlias;
			}
			set
			{
				this.strAlias = ((value != null) ? value : "");
			}
		}

		// POP3/IMAP4 password
		public string Password
		{
			get
			{
				return this.strPassword;
			}
			set
			{
				this.strPassword = ((value != null) ? value : "");
			}
		}

		//POP3/IMAP4 port
		public int Port
		{
			get
			{
				return this.iPort;
			}
			set
			{
				// Setting 0 stores 110 whatever the protocol.
				this.iPort = ((value == 0) ? 110 : value);
			}
		}

		// Support SSL or not
		public bool SSLConnection
		{
			get
			{
				return this.bSSLConnection;
			}
			set
			{
				this.bSSLConnection = value;
			}
		}

		// Authentication type of Email server
		public AuthType AuthType
		{
			get
			{
				return this.authType;
			}
			set
			{
				this.authType = value;
			}
		}

		// POP3 or IMAP4 protocol
		public ProtocolType Protocol
		{
			get
			{
				return this.protocol;
			}
			set
			{
				this.protocol = value;
			}
		}

		public MailServer Copy()
		{
			// The constructor picks a default port from the protocol, and the explicit Port copy
			// then overwrites it with this server's port.
			MailServer server = new MailServer(Server, User, Password, Protocol);
			server.Port = Port;
			server.SSLConnection = SSLConnection;
			server.AuthType = AuthType;
			server.SocksProxyServer = SocksProxyServer;
			server.SocksProxyPort = SocksProxyPort;
			server.SocksProxyUser = SocksProxyUser;
			server.SocksProxyPassword = SocksProxyPassword;
			server.ProxyProtocol = ProxyProtocol;
			server.SSLType = SSLType;
			server.Alias = Alias;
			return server;
		}

		public string ToConversationString()
		{
			// Writes one "Name: value\r\n" line per setting in a fixed order. Both passwords
			// appear as "******" when they are non-empty and as blank otherwise.
			StringBuilder text = new StringBuilder();
			text.Append(string.Format("Server: {0}\r\n", Server));
			text.Append(string.Format("Port: {0}\r\n", Port));
			text.Append(string.Format("AuthType: {0}\r\n", AuthType));
			text.Append(string.Format("User: {0}\r\n", User));
			text.Append(string.Format("Password: {0}\r\n", (Password.Length > 0) ? "******" : ""));
			text.Append(string.Format("Alias: {0}\r\n", Alias));
			text.Append(string.Format("SSLConnection: {0}\r\n", SSLConnection));
			text.Append(string.Format("SSLType: {0}\r\n", SSLType));
			text.Append(string.Format("Protocol: {0}\r\n", Protocol));
			text.Append(string.Format("SocksProxyServer: {0}\r\n", SocksProxyServer));
			text.Append(string.Format("SocksProxyPort: {0}\r\n", SocksProxyPort));
			text.Append(string.Format("SocksProxyUser: {0}\r\n", SocksProxyUser));
			text.Append(string.Format("SocksProxyPassword: {0}\r\n", (SocksProxyPassword.Length > 0) ? "******" : ""));
			text.Append(string.Format("ProxyProtocol: {0}\r\n", ProxyProtocol));
			return text.ToString();
		}
	}
}
