/*
 * Part of the mail client that holds its text and byte parsing helpers, its connection state, a
 * path mapper and thin WinRT async wrappers. Incoming data is read as raw bytes. The last complete
 * line is pulled out of a receive buffer, a protocol status word is taken from it, and a trailing
 * IMAP literal length is detected. Header blocks are split into headers, with folded lines kept
 * together. A flat folder list is built into a tree by prefix and separator. Shared fields such as
 * mailServer, socket and the connection flags are read by IsConnected and reset by Close.
 */
namespace IxneVexMail {
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices.WindowsRuntime;
	using System.Text;
	using Windows.ApplicationModel;
	using Windows.Foundation;
	using Windows.Storage;

	internal sealed partial class MailClient : MailClientBase
	{
		#region Private method

		/// <summary>
		/// Splits a list of addresses, keeping quoted parts together.
		/// </summary>
		/// <param name="text">The list, e.g. "test@domain.com;....".</param>
		/// <param name="quoteBegin">Characters that open a quoted part.</param>
		/// <param name="quoteEnd">Characters that close a quoted part, in the same order.</param>
		/// <param name="delimiters">Characters that separate the items.</param>
		/// <returns>The parsed items.</returns>
		private static string[] SplitQuoted(string text, string quoteBegin, string quoteEnd, string delimiters)
		{
			// An empty result is returned for null or empty text. Otherwise the text is scanned
			// for delimiters and quote openers. For example, a;"b;c";d with delimiter ; and quote
			// " gives a, "b;c" and d, and the quotes stay in the item.
			string[] result = new string[0];
			if( text == null || text.Length == 0 )
				return result;

			List<string> items = new List<string>();
			ByteCursor start = (ByteCursor)text;
			ByteCursor cursor = start.Clone();
			int quoteLevel = 0;
			string searchChars = string.Format("{0}{1}", delimiters, quoteBegin);
			ByteCursor beginList = (ByteCursor)quoteBegin;
			ByteCursor delimiterList = (ByteCursor)delimiters;
			byte openChar = 0;
			byte closeChar = 0;
			string activeQuote = "";

			while( (cursor = cursor.FindAny(searchChars)) != null )
			{
				ByteCursor quotePos = beginList.Find(cursor.Peek());
				// A quote opener right after a backslash is stepped over, so it neither opens nor
				// closes a quoted part.
				if( quotePos != null && cursor.Position > 0 && cursor.PeekAt(-1) == '\\' )
				{
					// Escaped quote character
					cursor++;
				}
				else if( quotePos != null && activeQuote.Length == 0 )
				{
					openChar = cursor.Peek();
					// The offset of the matched opener within quoteBegin picks the closer at the
					// same index in quoteEnd, so the two strings must line up character by
					// character.
					closeChar = Convert.ToByte(quoteEnd[quotePos - beginList]);
					// While a part is quoted, only its opener and closer are searched for, so
					// delimiters inside quotes are passed over. A repeated opener raises the
					// nesting level.
					searchChars = string.Format("{0}{1}", Convert.ToChar(openChar), Convert.ToChar(closeChar));
					activeQuote = searchChars;
					cursor++;
					quoteLevel++;
				}
				else
				{
					// The closer is tested first, so when the opener and closer are the same
					// character, as with ", a second one closes the part.
					if( cursor.Peek() == closeChar )
					{
						quoteLevel--;
						cursor++;
					}
					else if( cursor.Peek() == openChar )
					{
						quoteLevel++;
						cursor++;
					}

					if( quoteLevel <= 0 )
					{
						activeQuote = "";
						searchChars = string.Format("{0}{1}", delimiters, quoteBegin);
						// Once the level is back to zero, the item ends at a delimiter or at a
						// zero byte. A zero byte also stops the scan and sets start to null, so
						// the tail is not added twice.
						if( cursor.Peek() == 0 || delimiterList.Find(cursor.Peek()) != null )
						{
							activeQuote = "";
							searchChars = string.Format("{0}{1}", delimiters, quoteBegin);

							// The item is everything from start up to the delimiter. It is trimmed
							// of whitespace and delimiter characters, and empty items such as
							// those from ;; are dropped.
							string item = start.GetString(cursor - start).Trim(" \r\n\t".ToCharArray());
							item = item.Trim(delimiters.ToCharArray());
							if( item.Length > 0 )
							{
								items.Add(item);
							}

							if( cursor.Peek() == 0 )
							{
								start = null;
								break;
							}

							cursor++;
							start = cursor.Clone();
						}
					}
				}
			}

			// This handles the text after the last delimiter, which the loop never closes.
			if( start != null )
			{
				string item = start.ToString().Trim(" \r\n\t".ToCharArray());
				item = item.Trim(delimiters.ToCharArray());
				if( item.Length > 0 )
				{
					items.Add(item);
				}
			}

			int count = items.Count;
			result = new string[count];

			for( int i = 0; i < count; i++ )
			{
				result[i] = items[i];
			}

			return result;
		}

		/// <summary>
		/// Gets the status token of a server response.
		/// </summary>
		/// <param name="tag">The request tag.</param>
		/// <param name="response">Server response.</param>
		/// <returns>The parsed status token.</returns>
		private string ExtractResponseToken( string tag, string response, object unused1, Exception unused2, object unused3 )
		{
			const string whitespace = " \t\r\n";

			// An empty response counts as a failure: -ERR for POP3, BAD otherwise.
			if( response.Length == 0 )
			{
				if( mailServer.Protocol == Protocol.Pop3 )
					return "-ERR";
				return "BAD";
			}

			int pos;
			if( mailServer.Protocol == Protocol.Pop3 )
			{
				// For POP3 the status is the first word. For example, +OK 2 320 gives +OK.
				pos = response.IndexOfAny(whitespace.ToCharArray());
				string token = "";
				if( pos == -1 )
				{
					token = response.TrimEnd(whitespace.ToCharArray());
				}
				else
				{
					token = response.Substring(0, pos).TrimEnd(whitespace.ToCharArray());
				}

				if( token.Length == 0 )
				{
					token = "-ERR";
				}
				return token;
			}

			pos = response.IndexOfAny(whitespace.ToCharArray());
			// For IMAP-style replies, a response with no whitespace cannot hold both a tag and a
			// status, so it is BAD.
			if( pos == -1 )
			{
				return "BAD";
			}

			string status = "";
			// Untagged replies return their first word, so * OK ready gives *. Only whether tag is
			// empty matters; its text is never compared with the response.
			if( tag.Length == 0 )
			{
				status = response.Substring(0, pos).TrimEnd(whitespace.ToCharArray());
				if( status.Length == 0 )
				{
					status = response;
				}
				return status;
			}

			// The first word is skipped as the tag, and the second word is the status. For
			// example, A001 OK done has its first space at 4, so the scan starts at 5 and returns
			// OK.
			pos++;
			int start = pos;
			pos = response.IndexOfAny(whitespace.ToCharArray(), start);
			if( pos == -1 )
			{
				status = response.Substring(start).TrimEnd(whitespace.ToCharArray());
			}
			else
			{
				status = response.Substring(start, pos - start).TrimEnd(whitespace.ToCharArray());
			}

			if( status.Length == 0 )
			{
				status = "BAD";
			}
			return status;
		}

		/// <summary>
		/// Reads the last complete line in the buffer.
		/// </summary>
		/// <param name="startIndex">The first index to look at.</param>
		/// <param name="buffer">The received data.</param>
		/// <param name="lineStart">Receives the start index of the line.</param>
		/// <returns>The line, or an empty string when the buffer doesn't end with a line feed.</returns>
		private string ReadLineFromBuffer( int startIndex, byte[] buffer, ref int lineStart )
		{
			// The buffer must be non-empty. Without a final line feed there is no complete line,
			// and lineStart is left unchanged.
			if( buffer[buffer.Length - 1] != 10 )
				return "";

			// The scan walks back from the byte before the final line feed. For a\r\nb\r\n it
			// finds the line feed at 2, so lineStart is 3 and the result is b\r\n. If startIndex
			// is beyond Length-2, the loop does not run and an empty string is returned.
			for( int index = buffer.Length - 2; index >= startIndex; index-- )
			{
				if( buffer[index] == 10 )
				{
					lineStart = index + 1;
					return Encoding.UTF8.GetString(buffer, lineStart, buffer.Length - lineStart);
				}

				// When no earlier line feed exists at or after startIndex, the line begins at
				// startIndex.
				if( index == startIndex )
				{
					lineStart = index;
					return Encoding.UTF8.GetString(buffer, lineStart, buffer.Length - lineStart);
				}
			}

			return "";
		}

		#endregion

		public int Timeout
		{
			get
			{
				return timeout;
			}
			set
			{
				timeout = value;
			}
		}

		public ClientSettings CurrentMailServer
		{
			get
			{
				return mailServer;
			}
		}

		/// <summary>
		/// Parses the message headers.
		/// </summary>
		/// <param name="data">The raw data.</param>
		/// <param name="offset">The offset of the headers in the data.</param>
		/// <returns>The parsed headers.</returns>
		private HeaderCollection ParseHeaders( byte[] data, int offset )
		{
			HeaderCollection headers = new HeaderCollection();
			ByteCursor cursor = (ByteCursor)data;
			cursor = cursor + offset;
			ByteCursor headerEnd = cursor.FindHeaderEnd();
			// The header block is capped at 20480 bytes, both when its end is found and when the
			// data is used as it is.
			const int maxLength = 20480;

			if( headerEnd != null )
			{
				int length = headerEnd - cursor;
				if( length >= maxLength )
				{
					length = maxLength;
				}
				byte[] copy = new byte[length];
				Buffer.BlockCopy(data, cursor.Position, copy, 0, length);
				cursor = (ByteCursor)copy;
			}

			if( cursor.Length > maxLength )
			{
				byte[] copy = new byte[maxLength];
				Buffer.BlockCopy(cursor.Data, cursor.Position, copy, 0, maxLength);
				cursor = (ByteCursor)copy;
			}

			ByteCursor lineStart = cursor.Clone();
			ByteCursor next = lineStart.Clone();
			while( (next = next.NextLine()) != null )
			{
				// Folded lines start with a space or a tab
				if( next.CurrentByte != ' ' && next.CurrentByte != '\t' )
				{
					string line = lineStart.GetString(next - lineStart).Trim("\r\n \t".ToCharArray());
					// Lines without a colon are not headers and are skipped.
					if( line.Length > 0 && line.IndexOf(":") != -1 )
					{
						MailHeader header = new MailHeader(line);
						headers.Add(header);
					}
					lineStart = next;
				}
			}

			// This adds the last header, which no following line closes in the loop.
			if( lineStart != null )
			{
				string rest = lineStart.ToString().Trim("\r\n \t".ToCharArray());
				if( rest.Length > 0 && rest.IndexOf(":") != -1 )
				{
					MailHeader header = new MailHeader(rest);
					headers.Add(header);
				}
			}

			return headers;
		}

		/// <summary>
		/// Converts an app path (ms-appx, ms-appdata or a bare file name) to a local file path.
		/// </summary>
		internal string ResolvePath( string path )
		{
			// A name with no slash, including an empty string, resolves under the package install
			// folder. For example, logo.png becomes the InstallPath followed by \logo.png. The
			// path must not be null.
			string result = path;
			if( result.IndexOfAny("\\/".ToCharArray()) == -1 )
			{
				result = Package.Current.InstalledLocation.Path + "\\" + result;
				result = result.Replace("/", "\\");
				return result;
			}

			if( result.IndexOf(":") == -1 && result.Length > 0 )
			{
				if( result[0] == '/' )
				{
					result = "ms-appx://" + result;
				}
				else
				{
					result = "ms-appx:///" + result;
				}
			}

			if( string.Compare(result, 0, "ms-appx:/", 0, "ms-appx:/".Length) == 0 )
			{
				result = result.Substring("ms-appx:/".Length);
				// The slashes left after ms-appx:/ are skipped, so one, two or three slashes all
				// map to the install folder.
				int index = 0;
				for( ; index < result.Length; index++ )
				{
					if( result[index] != '\\' && result[index] != '/' )
					{
						break;
					}
				}
				if( index > 0 )
				{
					result = result.Substring(index);
				}
				result = Package.Current.InstalledLocation.Path + "\\" + result;
				result = result.Replace("/", "\\");
			}

			// The local, temp and roaming ms-appdata prefixes map to the matching ApplicationData
			// folder. Anything else containing a colon, such as a drive path, is returned
			// unchanged.
			if( string.Compare(result, 0, "ms-appdata:///local/", 0, "ms-appdata:///local/".Length) == 0 )
			{
				result = result.Substring("ms-appdata:///local/".Length);
				result = ApplicationData.Current.LocalFolder.Path + "\\" + result;
				result = result.Replace("/", "\\");
				return result;
			}

			if( string.Compare(result, 0, "ms-appdata:///temp/", 0, "ms-appdata:///temp/".Length) == 0 )
			{
				result = result.Substring("ms-appdata:///temp/".Length);
				result = ApplicationData.Current.TemporaryFolder.Path + "\\" + result;
				result = result.Replace("/", "\\");
				return result;
			}

			if( string.Compare(result, 0, "ms-appdata:///roaming/", 0, "ms-appdata:///roaming/".Length) == 0 )
			{
				result = result.Substring("ms-appdata:///roaming/".Length);
				result = ApplicationData.Current.RoamingFolder.Path + "\\" + result;
				result = result.Replace("/", "\\");
			}

			return result;
		}

		public bool IsConnected
		{
			get
			{
				// Exchange protocols use the connected flag and need no socket. Other protocols
				// also need a live socket.
				if( mailServer.Protocol == Protocol.ExchangeEWS || mailServer.Protocol == Protocol.ExchangeWebDAV )
					return connected;

				if( socket == null )
					return false;

				return isConnected;
			}
		}

		public void Close()
		{
			try
			{
				folderRefreshPending = false;
				authenticated = false;
				disposing = false;
				connected = false;
				isConnected = false;
				cookies = null;
				// Any exception from disposing the socket is swallowed, so Close can be called
				// again after a failure.
				if( socket != null )
				{
					socket.Dispose();
					socket = null;
				}
			}
			catch( Exception )
			{
			}
		}

		public IAsyncAction RefreshFoldersAsync()
		{
			folderRefreshPending = false;
			return AsyncInfo.Run(token => LogoutAsync2(token));
		}

		/// <summary>
		/// Checks if the IMAP4 response line ends with a literal length, e.g. "{123}".
		/// </summary>
		/// <param name="line">IMAP4 response line.</param>
		/// <param name="braceIndex">Receives the index of the left brace.</param>
		/// <returns>It returns true if the line ends with a literal length, otherwise false.</returns>
		private bool TryParseLiteralLength( string line, ref int braceIndex )
		{
			// This checks that the line ends with {digits}. For example, * 1 FETCH (BODY[] {123}
			// returns true with braceIndex at the left brace, while {} and {12a} return false.
			int leftBrace = line.LastIndexOf('{');
			if( leftBrace == -1 )
				return false;

			if( leftBrace + 1 >= line.Length - 1 )
				return false;

			if( line[line.Length - 1] != '}' )
				return false;

			bool valid = false;
			for( int i = leftBrace + 1; i < line.Length - 1; i++ )
			{
				char chr = line[i];
				if( chr >= '0' && chr <= '9' )
				{
					valid = true;
				}
				else
				{
					valid = false;
					break;
				}
			}

			// braceIndex is set whenever a non-empty brace pair ends the line, even when false is
			// returned, so callers should read it only on true.
			braceIndex = leftBrace;
			return valid;
		}

		/// <summary>
		/// Collects the direct sub folders of a folder path and fills their sub folders recursively.
		/// </summary>
		private void CollectFolders( List<MailFolder> allFolders, List<MailFolder> children, string parentPath )
		{
			// children is cleared first, so refilling a folder does not duplicate entries. Each
			// level scans the whole list.
			children.Clear();
			int count = allFolders.Count;
			for( int index = 0; index < count; index++ )
			{
				MailFolder folder = allFolders[index];
				string fullPath = folder.FullPath;
				// A folder is skipped unless it is longer than the parent path, starts with it
				// case-insensitively and has the separator right after it. With an empty parent
				// path, every folder passes this test.
				if( fullPath.Length <= parentPath.Length ||
					parentPath.Length != 0 &&
					(string.Compare(fullPath, 0, parentPath, 0, parentPath.Length, StringComparison.OrdinalIgnoreCase) != 0 ||
					fullPath.Length > parentPath.Length && fullPath[parentPath.Length] != folderSeparator) )
				{
					continue;
				}

				// Only direct children are kept: no separator after the parent, or only a trailing
				// one. With separator /, INBOX is taken at the root, INBOX/Work is taken under
				// INBOX, and INBOX/Work/A is skipped there.
				int separatorIndex = fullPath.IndexOf(folderSeparator, parentPath.Length + 1);
				if( separatorIndex != -1 && separatorIndex != fullPath.Length - 1 )
				{
					continue;
				}

				children.Add(folder);
				// A trailing separator is dropped before recursing, so Archive/ looks for children
				// under Archive.
				if( separatorIndex == fullPath.Length - 1 )
				{
					fullPath = fullPath.Substring(0, fullPath.Length - 1);
				}

				CollectFolders(allFolders, folder.SubFolders, fullPath);
			}
		}

		public IAsyncOperation<IList<MailFolder>> GetFoldersAsync()
		{
			return AsyncInfo.Run<IList<MailFolder>>(token => GetFolderListAsync(token));
		}

		/// <summary>
		/// Only GetFoldersAsync and RefreshFoldersAsync pass the cancellation token on; this and
		/// the remaining wrappers ignore it.
		/// </summary>
		public IAsyncOperation<bool> ExistFolderAsync( MailFolder folder )
		{
			return AsyncInfo.Run<bool>(token => FolderExistsAsync(folder));
		}

		public IAsyncOperation<string> GetImap4FolderUIDAsync( MailFolder folder )
		{
			return AsyncInfo.Run<string>(token => GetFolderUidAsync(folder));
		}

		public IAsyncAction SelectFolderAsync( MailFolder folder )
		{
			return AsyncInfo.Run(token => SelectFolderCoreAsync(folder));
		}

		public IAsyncAction AppendAsync( MailFolder folder, [ReadOnlyArray] byte[] data )
		{
			return AsyncInfo.Run(token => AppendMessageAsync(folder, data));
		}

		public IAsyncAction AppendExAsync( MailFolder folder, [ReadOnlyArray] byte[] data, string flags, DateTimeOffset internalDate )
		{
			return AsyncInfo.Run(token => AppendExCoreAsync(folder, data, flags, internalDate));
		}
	}
}
