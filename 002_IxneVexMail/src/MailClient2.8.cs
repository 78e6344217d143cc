/*
 * Builds and caches the mailbox folder list for a mail client, and checks, selects and opens
 * single folders across the POP3, IMAP and Exchange (EWS and WebDAV) protocols. ss loads folders
 * once, guarded by qf. For Exchange it delegates to uz or ux. For IMAP it parses the LIST reply
 * into the flat list qg, marks subscribed entries from LSUB, and passes qg to st along with qh. su
 * calls ss first and then copies qh. For IMAP, sv, sw and sx each send one tagged command through
 * sg and read its reply with sf; sx stores the folder's paths in pv and pw for later calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxneVexMail {
    internal sealed partial class MailClient2 : IMailClient {
        /// <summary>
        /// Loads folders at most once per qf reset. POP3 has no folders, so it is marked loaded
        /// without touching qg or qh.
        /// </summary>
        async Task ss( object reserved1, object reserved2 ) {
            if ( qf ) {
                return;
            }
            if ( qb.Protocol == ServerProtocol2.Pop3 ) {
                qf = true;
                return;
            }
            qg.Clear();
            qh.Clear();

            // Exchange protocols return the finished list directly into qh; pk selects a recursive
            // fetch instead of none.
            if ( qb.Protocol == ServerProtocol2.ExchangeEWS ) {
                qh = await uz( qb, "", null, ( pk ) ? FetchMode.Recursive : FetchMode.None );
            } else if ( qb.Protocol == ServerProtocol2.ExchangeWebDAV ) {
                qh = await ux( qb, "", null, ( pk ) ? FetchMode.Recursive : FetchMode.None );
            } else {
                CommandResponse response;
                int count;
                int i;
                string sLine;
                string tag;
                response = null;
                // Tags are "A" plus the ru() value padded to four digits, e.g. 7 gives "A0007".
                tag = "A" + ru().ToString( "d4" );

                qc = String.Format( "{0} LIST \"\" \"*\"\r\n", tag );
                await sg( qc );

                response = await sf( tag );

                // Only the first two characters of the status in wi are compared,
                // case-insensitively; any status other than OK raises with the reply text.
                if ( String.Compare( response.wi, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 ) {
                    throw new EwsServiceException( "0", response.wj );
                }

                string[] results = response.wj.Split( new char[] { '\n' } );
                count = results.Length;

                sLine = "";

                // The piece after the last newline is never parsed, because the loop stops at
                // count - 1.
                for ( i = 0; i < count - 1; i++ ) {

                    string line = results[i].TrimEnd( "\r\n".ToCharArray() );

                    int pos = -1;
                    // When sr reports a continuation, the text before pos is buffered in sLine and
                    // joined with the following lines until a complete entry is built.
                    if ( sr( line, ref pos ) ) {
                        line = line.Substring( 0, pos );
                        sLine += line;
                        continue;
                    } else {
                        sLine += line;
                    }

                    string[] parts = sa( sLine );

                    // Entries with fewer than five parts are dropped and the buffer is reset.
                    // Index 2 is kept as the flags and index 4 as the name.
                    if ( parts.Length >= 5 ) {

                        string name = parts[4].Trim( "\"".ToCharArray() );

                        // With more than five parts, the name is everything from the last
                        // occurrence of parts[4] to the end of the line. This rebuilds a name that
                        // sa split across several parts.
                        if ( parts.Length > 5 ) {
                            int index = sLine.LastIndexOf( name );
                            if ( index != -1 ) {
                                name = sLine.Substring( index ).Trim( "\"".ToCharArray() );
                            }
                        }

                        sLine = "";

                        // When py is set, doubled backslashes are collapsed to one. sv, sw and sx
                        // redo this doubling when they send a path.
                        if ( py ) {
                            name = name.Replace( "\\\\", "\\" );
                        }

                        string fullpath = rp( name, IntPtr.Zero, null );
                        // A name that rp cannot map to a path is skipped; sLine was already reset
                        // above.
                        if ( fullpath.Length == 0 ) {
                            continue;
                        }

                        string displayName = name;

                        if ( displayName.Length > 0 && displayName[0] == '"' ) {
                            displayName = displayName.Trim( "\"".ToCharArray() );
                        }

                        int sindex = fullpath.LastIndexOf( px );

                        string serverpath = fullpath;

                        // The server path is the segment after the last separator px. For example,
                        // "INBOX/Sent" with '/' gives "Sent". If there is no separator, or it is
                        // the last character, the full path is kept.
                        if ( sindex != -1 && sindex != fullpath.Length - 1 ) {
                            serverpath = fullpath.Substring( sindex + 1 );
                        }

                        MailFolder2 folder = new MailFolder2();
                        folder.kc = displayName;
                        folder.kd = px;
                        folder.kg = parts[2];
                        folder.kb = fullpath;
                        folder.ka = serverpath;

                        // A NOSELECT flag in any letter case marks the folder as not selectable
                        // through kj.
                        if ( folder.kg.ToUpper().IndexOf( "NOSELECT" ) != -1 ) {
                            folder.kj = true;
                        }

                        qg.Add( folder );
                    } else {
                        sLine = "";
                    }
                }

                tag = "A" + ru().ToString( "d4" );

                qc = String.Format( "{0} LSUB \"\" \"*\"\r\n", tag );
                await sg( qc );

                response = await sf( tag );

                if ( String.Compare( response.wi, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 ) {
                    throw new EwsServiceException( "0", response.wj );
                }

                results = response.wj.Split( new char[] { '\n' } );
                count = results.Length;
                // Only the folders already found by LIST are searched; LSUB entries with no LIST
                // match are ignored.
                int folderCount = qg.Count;

                sLine = "";

                for ( i = 0; i < count - 1; i++ ) {

                    string line = results[i].TrimEnd( "\r\n".ToCharArray() );

                    int pos = -1;
                    if ( sr( line, ref pos ) ) {
                        line = line.Substring( 0, pos );
                        sLine += line;
                        continue;
                    } else {
                        sLine += line;
                    }

                    string[] parts = sa( sLine );

                    if ( parts.Length >= 5 ) {

                        string name = parts[4].Trim( "\"".ToCharArray() );

                        if ( parts.Length > 5 ) {
                            int index = sLine.LastIndexOf( name );
                            if ( index != -1 ) {
                                name = sLine.Substring( index ).Trim( "\"".ToCharArray() );
                            }
                        }

                        sLine = "";

                        if ( py ) {
                            name = name.Replace( "\\\\", "\\" );
                        }

                        string fullpath = rp( name, IntPtr.Zero, null );
                        for ( int k = 0; k < folderCount; k++ ) {
                            MailFolder2 folder = qg[k];
                            // Paths are matched case-insensitively, and only the first match is
                            // marked as subscribed (ke).
                            if ( String.Compare( folder.FullPath, fullpath, StringComparison.OrdinalIgnoreCase ) == 0 ) {
                                folder.ke = true;
                                break;
                            }
                        }
                    } else {
                        sLine = "";
                    }
                }

                // st receives the flat list qg, the cleared qh and an empty string; su reads its
                // result from qh afterwards.
                st( qg, qh, "" );
            }

            // Also reached after the Exchange branches, so both paths are cached until qf is
            // cleared.
            qf = true;
        }

        /// <summary>
        /// Returns a new list, so adding or removing entries in it leaves qh untouched; the folder
        /// objects themselves are shared.
        /// </summary>
        async Task<IList<MailFolder2>> su() {
            List<MailFolder2> folders = new List<MailFolder2>();

            await ss( null, null );

            int count = qh.Count;

            for ( int i = 0; i < count; i++ ) {
                folders.Add( qh[i] );
            }

            return folders;
        }

        async Task<bool> sv( MailFolder2 folder ) {
            if ( qb.Protocol == ServerProtocol2.Pop3 ) {
                throw new EwsServiceException( "0", "-ERR POP3 protocol doesn't support the operation!" );
            }

            // For Exchange, any exception from vb or va means the folder is reported as missing
            // rather than raised.
            if ( qb.Protocol == ServerProtocol2.ExchangeEWS ) {
                try {
                    await vb( folder );
                    return true;
                } catch ( Exception ) {
                }
                return false;
            }
            if ( qb.Protocol == ServerProtocol2.ExchangeWebDAV ) {
                try {
                    await va( folder );
                    return true;
                } catch ( Exception ) {
                }
                return false;
            }

            CommandResponse response;
            string tag = "A" + ru().ToString( "d4" );

            string serverpath = folder.ServerPath;

            if ( py ) {
                // Backslashes are doubled inside the quoted name, the reverse of the collapse done
                // while parsing.
                qc = String.Format( "{0} LIST \"\" \"{1}\"\r\n", tag, serverpath.Replace( "\\", "\\\\" ) );
            } else {
                qc = String.Format( "{0} LIST \"\" \"{1}\"\r\n", tag, serverpath );
            }
            await sg( qc );

            response = await sf( tag );

            // The folder counts as existing when the reply text begins with an untagged '*' line;
            // the tagged status is not checked here.
            return ( response.wj[0] == '*' );
        }

        /// <summary>
        /// Opens the folder for IMAP only and returns its UIDVALIDITY value, or an empty string
        /// when the reply has none.
        /// </summary>
        async Task<string> sw( MailFolder2 folder ) {
            if ( qb.Protocol != ServerProtocol2.Imap4 ) {
                throw new EwsServiceException( "0", "-ERR POP3/EWS/WebDAV protocol doesn't support the operation!" );
            }

            CommandResponse response;
            string tag;
            tag = "A" + ru().ToString( "d4" );

            if ( py ) {
                qc = String.Format( "{0} SELECT \"{1}\"\r\n", tag, folder.ServerPath.Replace( "\\", "\\\\" ) );
            } else {
                qc = String.Format( "{0} SELECT \"{1}\"\r\n", tag, folder.ServerPath );
            }
            await sg( qc );

            response = await sf( tag );

            if ( String.Compare( response.wi, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 ) {
                throw new EwsServiceException( "0", response.wj );
            }

            string UIDVALIDITY = "";

            // qy is reset on every successful SELECT.
            qy = false;

            int pos = response.wj.IndexOf( "UIDVALIDITY" );
            if ( pos == -1 ) {
                return UIDVALIDITY;
            }

            // For example, "... [UIDVALIDITY 3857529045] ..." leaves "3857529045] ..." after
            // trimming. The first ']' then ends the value, giving "3857529045".
            UIDVALIDITY = response.wj.Substring( pos + "UIDVALIDITY".Length ).Trim( " \t\r\n".ToCharArray() );

            pos = UIDVALIDITY.IndexOfAny( "])\r\n\t ".ToCharArray() );

            // If no terminator follows the value, it is discarded and an empty string is returned.
            if ( pos == -1 ) {
                UIDVALIDITY = "";
            } else {
                UIDVALIDITY = UIDVALIDITY.Substring( 0, pos ).Trim( " \t\r\n])".ToCharArray() );
            }

            return UIDVALIDITY;
        }

        async Task sx( MailFolder2 folder ) {
            if ( qb.Protocol == ServerProtocol2.Pop3 ) {
                throw new EwsServiceException( "0", "-ERR POP3 protocol doesn't support the operation!" );
            }

            // The three flags are cleared before either branch, so a failed open still leaves them
            // reset.
            pr = false;
            qy = false;
            ra = false;

            // Exchange needs no server round trip here: pw takes the folder's UID and ra records
            // whether it is a public folder.
            if ( qb.Protocol == ServerProtocol2.ExchangeEWS || qb.Protocol == ServerProtocol2.ExchangeWebDAV ) {
                pv = folder.FullPath;
                pw = folder.UID;
                ra = folder.EWSPublicFolder;
                return;
            }

            CommandResponse response;
            string tag;
            tag = "A" + ru().ToString( "d4" );

            string serverpath = folder.ServerPath;

            if ( py ) {
                qc = String.Format( "{0} LIST \"\" \"{1}\"\r\n", tag, serverpath.Replace( "\\", "\\\\" ) );
            } else {
                qc = String.Format( "{0} LIST \"\" \"{1}\"\r\n", tag, serverpath );
            }
            await sg( qc );

            response = await sf( tag );

            // The LIST here only confirms the folder; a non-OK status throws before pv or pw
            // change.
            if ( String.Compare( response.wi, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase ) != 0 ) {
                throw new EwsServiceException( "0", response.wj );
            }

            pv = folder.FullPath;
            // For IMAP, pw holds the server path rather than a UID.
            pw = folder.ServerPath;
        }
    }
}
