/*
 * Reads mailbox state from an IMAP or Exchange WebDAV server and fills the client's message list.
 * Each IMAP method sends a tagged SELECT through LoginAsync and reads the tagged reply with
 * ExecuteCommandAsync, and any reply not starting with OK is raised as a ServerException.
 * SelectFolderAsync then either parses FETCH lines into MailInfo entries itself or, when any
 * filter is set, hands off to StartConnect, which builds a SEARCH query and copies the results.
 * Both paths rely on the shared getMailInfosParam, defaultFolder and mailboxItems fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Security.Credentials;
using System.Runtime.InteropServices.WindowsRuntime;  // IBuffer extensions are here
using static Windows.Networking.Sockets.SocketProtectionLevel;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography.Certificates;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace IxneVexMail{
		internal sealed partial class MailClient
		{  
			/// <summary>
			/// Posts a WebDAV SEARCH that asks for DAV:visiblecount of the default folder, with
			/// credentials from a copy of the current server. It returns the count from the first
			/// response whose status text contains "200", and throws an Exception carrying the raw
			/// reply when none does.
			/// </summary>
			private async Task<int> GetWebDavMailCountAsync()
			{
				MailServer server = this.currentServer.Copy();
				string WebDAVURL = BuildMailboxUrl( server );
				string strPost = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT \"DAV:visiblecount\" FROM \"" + EscapeWebDavFolder( this.defaultFolder ) + "\"  GROUP BY \"DAV:isfolder\" </D:sql></D:searchrequest>";
				await this.SendLineAsync( strPost );
				byte[] buffer = System.Text.Encoding.UTF8.GetBytes( strPost );
				string strReturn = await this.SendSoapAsync( WebDAVURL, "SEARCH", "text/xml", server.User, server.Password, buffer, null );
				Windows.Data.Xml.Dom.XmlDocument xmlD = new Windows.Data.Xml.Dom.XmlDocument();
				xmlD.LoadXml( strReturn );

				// Prefix map for the namespace-aware XPath queries below; only the "a" prefix is
				// used in this method.
				PropertySet ns = new PropertySet();
				ns.Add( "a", "DAV:" );
				ns.Add( "b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882" );
				ns.Add( "d", "urn:schemas:httpmail:" );
				ns.Add( "e", "http://schemas.microsoft.com/mapi/proptag/" );

				Windows.Data.Xml.Dom.XmlNodeList nodes = xmlD.DocumentElement.SelectNodesNS( "a:response", ns );
				int count2 = nodes.Count;
				for( int i = 0; i < count2; i++ )
				{
					Windows.Data.Xml.Dom.IXmlNode respNode = nodes[i];
					// This is a substring test, so any status line containing "200" is accepted.
					if( (respNode.SelectSingleNodeNS( "a:propstat/a:status", ns )).InnerText.IndexOf( "200" ) != -1 )
					{
						int nCount = Int32.Parse( (respNode.SelectSingleNodeNS( "a:propstat/a:prop/a:visiblecount", ns )).InnerText );
						return nCount;
					}
				}

				throw new Exception( strReturn );
			}

			/// <summary>
			/// Selects the default folder and takes the message count from the untagged EXISTS
			/// line, returning 0 when that line is absent or its number doesn't parse.
			/// </summary>
			private async Task<int> GetImapMailCountAsync()
			{
				int nCount = 0;
				string strTag = String.Format( "A{0}", ( this.NextCommandTag() ).ToString( "d4" ) );
				string foldername = this.defaultFolder;

				// When isCancelled is set, backslashes in the folder name are doubled before
				// quoting; otherwise the name goes out unchanged.
				if( this.isCancelled )
					this.lastCommand = string.Format( "{0} SELECT \"{1}\"\r\n", strTag, foldername.Replace( "\\", "\\\\" ) );
				else
					this.lastCommand = string.Format( "{0} SELECT \"{1}\"\r\n", strTag, foldername );

				await this.LoginAsync( this.lastCommand ); 
				ImapResponse pResponse = await this.ExecuteCommandAsync( strTag );

				if( String.Compare( pResponse.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 )
					throw new ServerException( "0", pResponse.Value );

				string strLower = "";
				strLower = pResponse.Value.ToUpper();

				// Example: a reply containing "* FLAGS (...)\r\n* 42 EXISTS" is cut just before "
				// EXISTS" and trimmed. The last space then sits before "42", which is parsed as
				// 42.
				int nOK = strLower.IndexOf( " EXISTS" );
				if( nOK == -1 )
					nCount = 0;
				else
				{
					strLower = strLower.Substring( 0, nOK ).Trim();
					nOK = strLower.LastIndexOf( " " );
					if( nOK == -1 )
						nCount = 0;
					else
					{
						strLower = strLower.Substring( nOK ).Trim();
						int n = 0;
						try
						{
							n = Int32.Parse( strLower );
						}
						catch( Exception )
						{
						}
						nCount = n;
					}
				}
				return nCount;
			}

			/// <summary>
			/// Selects the given folder and stores its UIDVALIDITY value on it. POP3 and both
			/// Exchange protocols are rejected before any command is sent.
			/// </summary>
			private async Task StartRefreshFolderUid( MailFolder folder )
			{
				if( this.currentServer.Protocol == ProtocolType.Pop3 )
					throw new ServerException( "0", "-ERR POP3 protocol doesn't support the operation!" );

				if( this.currentServer.Protocol == ProtocolType.ExchangeEWS || this.currentServer.Protocol == ProtocolType.ExchangeWebDAV )
					throw new ServerException( "0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!" );

				string strTag = String.Format( "A{0}", ( this.NextCommandTag() ).ToString( "d4" ) );
				string foldername = folder.ServerPath;

				if( this.isCancelled )
					this.lastCommand = string.Format( "{0} SELECT \"{1}\"\r\n", strTag, foldername.Replace( "\\", "\\\\" ) );
				else
					this.lastCommand = string.Format( "{0} SELECT \"{1}\"\r\n", strTag, foldername );

				await this.LoginAsync( this.lastCommand );
				ImapResponse pResponse = await this.ExecuteCommandAsync( strTag );

				if( String.Compare( pResponse.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 )
					throw new ServerException( "0", pResponse.Value );

				string strUpper = pResponse.Value.ToUpper();
				int nPos = strUpper.IndexOf( "UIDVALIDITY " );
				if( nPos == -1 )
					return;

				// Example: "[UIDVALIDITY 3857529045] UIDs valid" leaves "3857529045" once the text
				// is cut at the first space, bracket, parenthesis, CR, LF or tab. If no such
				// terminator follows, uidValidity keeps its earlier value.
				strUpper = strUpper.Substring( nPos + "UIDVALIDITY ".Length ).Trim();
				nPos = strUpper.IndexOfAny( " ])\r\n\t".ToCharArray() );
				if( nPos == -1 )
					return;

				folder.uidValidity = strUpper.Substring( 0, nPos );
			}

			/// <summary>
			/// Selects the default folder and loads one MailInfo per FETCH line into mailboxItems,
			/// setting autoLogin when done. If a filter is set, the work goes to StartConnect and
			/// the method returns before autoLogin is set.
			/// </summary>
			private async Task SelectFolderAsync()
            {
				string strTag = String.Format( "A{0}", ( this.NextCommandTag() ).ToString( "d4" ) );

				if ( this.isCancelled )
					this.lastCommand = string.Format( "{0} SELECT \"{1}\"\r\n", strTag, this.defaultFolder.Replace( "\\", "\\\\" ) );
				else
					this.lastCommand = string.Format( "{0} SELECT \"{1}\"\r\n", strTag, this.defaultFolder );

				await this.LoginAsync( this.lastCommand );
				ImapResponse pResponse = await this.ExecuteCommandAsync( strTag );

				if ( String.Compare( pResponse.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 )
					throw new ServerException( "0", pResponse.Value );

				// The reply reports an empty mailbox, so no FETCH is sent.
				if ( ( pResponse.Value.ToUpper() ).IndexOf( " 0 EXISTS\r\n" ) != -1 )
					this.autoLogin = true;
				else
				{
					// A fresh tag is needed because the FETCH is a separate tagged command from
					// the SELECT.
					strTag = String.Format( "A{0}", ( this.NextCommandTag() ).ToString( "d4" ) );

					this.lastCommand = string.Format( "{0} FETCH 1:* (UID RFC822.SIZE FLAGS)\r\n", strTag );
					if ( this.imap4UidOnly )
						this.lastCommand = string.Format( "{0} FETCH 1:* (UID)\r\n", strTag );

					// Any subject, sender, read-state or date filter needs server-side SEARCH,
					// which a plain FETCH cannot express.
					bool bSearch = false;
					if ( this.getMailInfosParam.SubjectContains.Length > 0 )
						bSearch = true;
					else if ( this.getMailInfosParam.SenderContains.Length > 0 )
						bSearch = true;
					else if ( ( this.getMailInfosParam.GetMailInfosOptions & FetchFilter.NewOnly ) == FetchFilter.NewOnly )
						bSearch = true;
					else if ( ( this.getMailInfosParam.GetMailInfosOptions & FetchFilter.ReadOnly ) == FetchFilter.ReadOnly )
						bSearch = true;
					else if ( ( this.getMailInfosParam.GetMailInfosOptions & FetchFilter.DateRange ) == FetchFilter.DateRange )
						bSearch = true;

					if ( bSearch )
					{
						await this.StartConnect();
						return;
					}

					// A sequence range replaces "1:*", and a UID range switches to UID FETCH. With
					// imap4UidOnly, only UID is requested in either form.
					if ( ( this.getMailInfosParam.GetMailInfosOptions & FetchFilter.SeqRange ) == FetchFilter.SeqRange )
					{
						this.lastCommand = string.Format( "{0} FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", strTag, this.getMailInfosParam.SeqRange );
						if ( this.imap4UidOnly )
							this.lastCommand = string.Format( "{0} FETCH {1} (UID)\r\n", strTag, this.getMailInfosParam.SeqRange );
					}
					else if ( ( this.getMailInfosParam.GetMailInfosOptions & FetchFilter.UIDRange ) == FetchFilter.UIDRange )
					{
						this.lastCommand = string.Format( "{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", strTag, this.getMailInfosParam.UIDRange );
						if ( this.imap4UidOnly )
							this.lastCommand = string.Format( "{0} UID FETCH {1} (UID)\r\n", strTag, this.getMailInfosParam.UIDRange );
					}

					await this.LoginAsync( this.lastCommand );
					pResponse = await this.ExecuteCommandAsync( strTag );

					if ( String.Compare( pResponse.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 )
						throw new ServerException( "0", pResponse.Value );

					BufferCursor pPtr = ( BufferCursor ) pResponse.Value;

					string szLowLine = "";
					int n = 1;

					// Reads one line at a time from the reply. The cursor is advanced by each
					// line's length, and the loop stops at the tagged completion line for this
					// command.
					while ( this.TryReadQuotedString( pPtr, ref szLowLine ) )
					{
						if ( String.Compare( szLowLine, 0, strTag, 0, strTag.Length, StringComparison.OrdinalIgnoreCase ) == 0 )
							break;

						// The upper-case copy lets keyword searches ignore case. Its offsets are
						// reused to cut the flags out of the original line, so their case is kept.
						BufferCursor kk = (BufferCursor)( szLowLine.ToUpper() );
						BufferCursor pH = BufferCursor.FindString( kk, "FETCH " );

						if ( null == pH )
						{
							pPtr += szLowLine.Length;
							continue;
						}

						pH += "FETCH ".Length;

						// Skips spaces, tabs and the opening parenthesis after "FETCH " so the
						// attribute searches start inside the list.
						for (; pH.Current == (byte)' ' ||
							pH.Current == (byte)'\t' ||
							pH.Current == (byte)'('; pH++ ) ;

						MailInfo pMail = new MailInfo();

						BufferCursor pH2 = BufferCursor.FindString( pH, "UID " );
						if ( null != pH2 )
						{
							pH2 += "UID ".Length;
							BufferCursor pH2End = pH2.IndexOfString( " )" );
							string strUID;
							if ( null == pH2End )
								strUID = pH2.ToString();
							else
								strUID = pH2.ReadText( pH2End - pH2 );
							// Trailing ')', space and tab are stripped from the extracted UID
							// text.
							strUID = strUID.Trim( new char[3] { ' ', ')', '\t' } );

							pMail.UIDL = strUID;
						}

						pH2 = ( BufferCursor.FindString( pH, "RFC822.SIZE " ) );
						if ( null != pH2 )
						{
							pH2 += ( "RFC822.SIZE " ).Length;
							BufferCursor pH2End = pH2.IndexOfString( " )" );

							string strSize;
							if ( null == pH2End )
								strSize = pH2.ToString();
							else
								strSize = pH2.ReadText( pH2End - pH2 );

							strSize = strSize.Trim( new char[3] { ' ', ')', '\t' } );
							// A size that does not parse leaves Size at its default.
							try
							{
								pMail.Size = Int32.Parse( strSize );
							}
							catch ( Exception )
							{

							}
						}

						pH2 = ( BufferCursor.FindString( pH, "FLAGS " ) );

						if ( null != pH2 )
						{
							pH2 += ( "FLAGS " ).Length;
							BufferCursor pH2End = pH2.IndexOfChar( ')' );

							if ( null != pH2End )
							{
								// Takes the flags from the original-case line and rewraps them in
								// exactly one pair of parentheses.
								string strFlags = szLowLine.Substring( (int)pH2.Position, (int)( pH2End - pH2 ) ).Trim( "()".ToCharArray() );
								pMail.imapFlags = string.Format( "({0})", strFlags );
							}
						}

						string szUpperCase = pMail.imapFlags.ToUpper();

						if ( szUpperCase.IndexOf( "\\SEEN" ) != -1 )
							pMail.Read = true;

						if ( szUpperCase.IndexOf( "\\DELETED" ) != -1 )
							pMail.Deleted = true;

						// Index counts parsed FETCH lines from 1. It is not read from the server's
						// sequence number, so with a sequence or UID range it starts at 1
						// regardless of the range.
						pMail.Index = n;
						n++;

						this.mailboxItems.Add( pMail );

						pPtr += szLowLine.Length;
					}

					this.autoLogin = true;
				}
            }

			/// <summary>
			/// Prepares a folder name for the quoted FROM clause inside the WebDAV search XML.
			/// </summary>
			private static string EscapeWebDavFolder( string value )
			{
				// The ampersand is replaced first so the entities added for '<' and '>' are not
				// escaped a second time.
				return value.Replace( "&", "&amp;" ).Replace( "<", "&lt;" ).Replace( ">", "&gt;" ).Replace( "\"", "%22" );
			}

			private static string QuoteImapString( string value )
			{
				// Backslashes are doubled before quotes are escaped so the added escape
				// backslashes are not doubled again. CR and LF are dropped so the value stays on a
				// single command line.
				return value.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ).Replace( "\r", "" ).Replace( "\n", "" );
			}

			/// <summary>
			/// Builds an IMAP SEARCH criteria string from getMailInfosParam, runs it with
			/// SearchMailAsync, and replaces mailboxItems with the results. Example: NewOnly plus a
			/// sender filter of "news" gives "ALL UNSEEN FROM \"news\"".
			/// </summary>
			async Task StartConnect()
			{
				this.mailboxItems.Clear();

				string strSearch = "ALL ";

				if((getMailInfosParam.GetMailInfosOptions & FetchFilter.SeqRange) == FetchFilter.SeqRange)
				{
					strSearch += getMailInfosParam.SeqRange;
					strSearch += " ";
				}
				else if((getMailInfosParam.GetMailInfosOptions & FetchFilter.UIDRange) == FetchFilter.UIDRange)
				{
					strSearch += string.Format("UID {0} ", getMailInfosParam.UIDRange);
				}

				// NewOnly takes precedence, so when both flags are set only UNSEEN is sent.
				if((getMailInfosParam.GetMailInfosOptions & FetchFilter.NewOnly) ==  FetchFilter.NewOnly)
				{
					strSearch += "UNSEEN ";
				}
				else if((getMailInfosParam.GetMailInfosOptions & FetchFilter.ReadOnly) ==  FetchFilter.ReadOnly)
				{
					strSearch += "SEEN ";
				}

				if(getMailInfosParam.SenderContains.Length > 0)
				{
					strSearch += string.Format("FROM \"{0}\" ", QuoteImapString(getMailInfosParam.SenderContains));
				}

				if(getMailInfosParam.SubjectContains.Length > 0)
				{
					strSearch += string.Format("SUBJECT \"{0}\" ", QuoteImapString(getMailInfosParam.SubjectContains));
				}

				if((getMailInfosParam.GetMailInfosOptions & FetchFilter.DateRange) == FetchFilter.DateRange)
				{
					// MinValue and MaxValue mean an open end, so that bound is left out of the
					// query.
					if(getMailInfosParam.DateRange.SINCE > DateTimeOffset.MinValue)
					{
						strSearch += string.Format("SINCE {0} ", this.FormatImapDate(getMailInfosParam.DateRange.SINCE) );
					}

					if(getMailInfosParam.DateRange.BEFORE < DateTimeOffset.MaxValue)
					{
						strSearch += string.Format("BEFORE {0} ", this.FormatImapDate(getMailInfosParam.DateRange.BEFORE) );
					}
				}

				// Each term adds a trailing space, so one trim leaves a clean criteria string.
				strSearch = strSearch.TrimEnd ();

				IList<MailInfo> lstMail = await this.SearchMailAsync(strSearch);

				int count2 = lstMail.Count;
				for(int i = 0; i < count2; i++)
				{
					this.mailboxItems.Add( lstMail[i]);
				}
			}

		}; // class MailClient

} // end of namespace IxneVexMail
